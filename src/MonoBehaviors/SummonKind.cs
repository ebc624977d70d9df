/*
 * The kinds of minion a class card summons: a ghoul that walks to its target, and the Lich's wrath
 * that flies straight at it.
 */
namespace IxraVex.MonoBehaviors
{
    internal enum SummonKind
    {
        Ghoul,
        Wrath
    }
}
