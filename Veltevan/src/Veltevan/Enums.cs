/*
 * Three-way answer with unknown at zero, and a four-value test result.
 */
namespace Veltevan
{
    public enum Answer
    {
        NO = -1,
        UNKNOWN = 0,
        YES = 1,
    }

    public enum TriStateResult
    {
        NoResult = 0,
        Pass = 1,
        Fail = 2,
        Marginal = 3,
    };

}
