/*
 * Choices for an item whose destination name already exists.
 */
namespace FileBasket.Models;

public enum DuplicateAction
{
    Rename,
    Skip,
    Overwrite
}
