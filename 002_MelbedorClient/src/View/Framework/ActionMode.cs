/*
 * Three modes; Hidden is zero, so a default-initialized value reads Hidden.
 */
namespace Melbedor.Client.View.Framework
{
    public enum ActionMode
    {
        Hidden = 0,
        Attack = 1,
        Switch = 2,
    }
}
