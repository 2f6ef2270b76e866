/*
 * Touch-triggered actions; None is zero, so an unset value means no action.
 */
namespace Melbedor.Client.View.Framework
{
    public enum TouchAction
    {
        None = 0,
        ToggleSheet = 1,
        ToggleGuild = 2,
        ToggleFriends = 3,
        PickPlayer = 4,
        CastSkill = 5,
        AutoAttack = 6,
    }
}
