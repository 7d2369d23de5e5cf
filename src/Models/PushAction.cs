/*
 * Enumerates two push actions; ActionA is 0 and ActionB is 1.
 */
namespace ZennoRa.Models;

public enum PushAction
{
    ActionA,
    ActionB
}
