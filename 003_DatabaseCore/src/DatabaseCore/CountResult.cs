/*
 * Carries one settable integer, Count, and nothing else.
 */
namespace DatabaseCore
{
    public class CountResult
    {
        public int Count { set; get; }
    }
}
