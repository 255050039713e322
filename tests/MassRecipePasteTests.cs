/*
 * Checks that Patches.Blocker blocks while Patches.tool is null or has no build previews, and
 * stops blocking once a preview exists.
 */
using MassRecipePaste;
using Xunit;

namespace ModsPatch.Tests
{
    public class MassRecipePasteTests
    {
        [Fact]
        public void BlockerBlocksWhileNoToolExistsElseTheAddOnChecks()
        {
            World.New();
            Patches.tool = null;
            Assert.True(Patches.Blocker());
            Patches.tool = new BuildTool_Click();
            Assert.True(Patches.Blocker());
            Patches.tool.buildPreviews.Add(new BuildPreview());
            Assert.False(Patches.Blocker());
            Patches.tool = null;
        }
    }
}
