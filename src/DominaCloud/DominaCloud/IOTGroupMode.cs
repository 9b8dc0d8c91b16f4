/*
 * Only the values 1 and 2 are named; 0 has no member.
 */
namespace DominaCloud
{
    // GlobalValues.groupMode: 0 = off
    public enum IOTGroupMode
    {
        JOLLY = 1,
        COMPETE = 2
    }
}
