/*
 * Character states that SpineDirectionBinder.BuildName turns into Spine animation clip names.
 */
namespace Melbedor.Client.Simulation
{
    public enum CharacterState : byte
    {
        Idle = 0,
        Run = 1,
        Jump = 2,
        Fall = 3,
        Attack = 4,
        Hit = 5,
        Death = 6,
        Skill = 7,
    }
}
