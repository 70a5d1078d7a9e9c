/*
 * Product tiers numbered from one, so a zero value names none.
 */
namespace BrineZo.Ui
{
    public enum Edition
    {
        Basic = 1,
        Standard = 2,
        Premium = 3
    }
}
