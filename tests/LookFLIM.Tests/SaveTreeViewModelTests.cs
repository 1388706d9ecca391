/*
 * Tests the tri-state check logic of SaveTreeViewModel on a root, a branch and leaves. Checking a
 * node checks everything below it. A parent reads null while its children differ and false once
 * all of them are unchecked, and AddChild also takes over the state of children that were checked
 * beforehand.
 */
using Look_FLIM;
using Xunit;

namespace LookFLIM.Tests
{
    public class SaveTreeViewModelTests
    {
        [Fact]
        public void CheckingABranchChecksItsLeavesAndMixedLeavesLeaveItUndetermined()
        {
            // Nodes made with a string are the root or a branch; nodes made with an object are
            // leaves.
            SaveTreeViewModel root = new SaveTreeViewModel("measurement.tif", "");
            SaveTreeViewModel branch = new SaveTreeViewModel("Results", "_Result");
            root.AddChild(branch);
            SaveTreeViewModel[] leaves = { new SaveTreeViewModel("Intensity", new object()), new SaveTreeViewModel("Phase", new object()) };
            foreach (SaveTreeViewModel leaf in leaves)
                branch.AddChild(leaf);

            root.IsChecked = true;
            Assert.All(leaves, leaf => Assert.True(leaf.IsChecked));

            // One unchecked leaf makes both its branch and the root undetermined, which is null.
            leaves[1].IsChecked = false;
            Assert.Null(branch.IsChecked);
            Assert.Null(root.IsChecked);

            leaves[0].IsChecked = false;
            Assert.False(branch.IsChecked);
            Assert.False(root.IsChecked);

            SaveTreeViewModel mixed = new SaveTreeViewModel("reference.tif", "");
            // These leaves are checked before they are added, so AddChild itself must set the
            // parent to the mixed, null state.
            mixed.AddChild(new SaveTreeViewModel("Intensity", new object()) { IsChecked = true });
            mixed.AddChild(new SaveTreeViewModel("Modulation", new object()) { IsChecked = false });
            Assert.Null(mixed.IsChecked);
        }
    }
}
