/*
 * Settings kept between runs, defaulting to Rename and an empty folder.
 */
using FileBasket.Models;

namespace FileBasket.Services;

public sealed class AppSettings
{
    public DuplicateAction DuplicateAction { get; set; }

    public string TargetDirectory { get; set; } = string.Empty;
}
