using Xunit;

namespace TELROTIA.Tests
{
    /// <summary>Tests that switch the static Loc language run one at a time, in this collection.</summary>
    [CollectionDefinition("Loc", DisableParallelization = true)]
    public class LocCollection
    {
    }
}
