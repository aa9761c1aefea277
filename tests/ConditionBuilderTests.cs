using System.Linq;
using System.Windows.Forms;
using EslServer;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>The condition builder dialog, rebuilt from a condition string and edited.</summary>
    public class ConditionBuilderTests
    {
        public ConditionBuilderTests()
        {
            DataFolder.Use();
        }

        // Column and text operands, each operator family, AND and OR, and the operand-less matches
        // (columns 0 to 4: the product table of other tests may hold no more).
        [Theory]
        [InlineData("%1%=abc AND %2%>5")]
        [InlineData("%0%=*ab* OR %3%<=%4% OR text>=7")]
        [InlineData("%2% AND %4%= AND %1%=ab* AND %3%<3")]
        public void A_condition_comes_back_as_the_string_it_was_built_from(string condition)
        {
            using (var box = new ConditionBuildBox("Condition", condition))
            {
                box.Show();
                Assert.Equal(condition, box.Condition);
                box.Close();
            }
        }

        [Fact]
        public void Rows_edited_in_the_dialog_rebuild_the_condition()
        {
            using (var box = new ConditionBuildBox("Condition", "%1%=abc AND %2%>5 AND %3% AND %4%<9 AND %0%"))
            {
                box.Show();
                Button add = (Button)box.Controls.Find("buttonAdd", true)[0];
                // four rows at most: the fifth term is dropped
                Assert.Equal("%1%=abc AND %2%>5 AND %3% AND %4%<9", box.Condition);
                Assert.False(add.Enabled);

                ConditionBuildRow[] rows = box.Controls.OfType<ConditionBuildRow>().ToArray();
                ((Button)rows[0].Controls.Find("buttonRemove", true)[0]).PerformClick();
                Assert.Equal("%2%>5 AND %3% AND %4%<9", box.Condition);
                Assert.True(add.Enabled);

                rows[1].Controls.Find("comboBoxField2", true)[0].Text = "7";
                ((RadioButton)box.Controls.Find("radioButtonOR", true)[0]).Checked = true;
                Assert.Equal("%2%>7 OR %3% OR %4%<9", box.Condition);

                // a row added and left blank adds nothing
                add.PerformClick();
                Assert.Equal("%2%>7 OR %3% OR %4%<9", box.Condition);
                box.Close();
            }
        }
    }
}
