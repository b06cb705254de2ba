/*
 * The three actions the tool can apply to basket items.
 */
namespace FileBasket.Services;

public enum FileBasketOperation
{
    Copy,
    Move,
    Delete
}
