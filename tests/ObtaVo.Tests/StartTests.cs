using System.Data;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    public StartTests() { TestSupport.DataRoot(); }

    [Fact]
    public void SnapshotHandedInBindsTheGrid()
    {
        using (LiveScout form = TestSupport.Form())
        {
            TestSupport.Load(form, TestSupport.Players());
            DataGridView grid = TestSupport.Get<DataGridView>(form, "grid");
            Assert.Equal(8, grid.Rows.Count);
            Assert.Contains("8 real player records loaded", TestSupport.Get<Label>(form, "status").Text);
        }
    }
}
