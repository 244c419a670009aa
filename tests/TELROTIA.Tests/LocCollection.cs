using Xunit;

namespace TELROTIA.Tests
{
    [CollectionDefinition("Loc", DisableParallelization = true)]
    public class LocCollection {}
}
