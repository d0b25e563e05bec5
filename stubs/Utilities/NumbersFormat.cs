// Stand-in for the maker's GALMEZA.Utilities library (not available): Falcon.cs imports this class
// with `using static` and calls none of its members, so it is empty.
namespace GALMEZA.Utilities.Utilities.Conversions
{
    public static class NumbersFormat
    {
    }
}
