/*
 * Builds the main form and checks that its handler list shows the three formats in a fixed order.
 * Picking a format must switch the enabled state of the buttons held in the form's only button
 * panel.
 */
using System.Linq;
using System.Windows.Forms;
using UniversalPackageBuilder.Controls;
using Xunit;

namespace UniversalPackageBuilder.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void MainForm_ListsTheThreeHandlers()
        {
            using (MainForm form = new MainForm())
            {
                ProcessorList list = form.Controls.OfType<ProcessorList>().Single();
                Assert.Equal(new[] { "QQ影音皮肤格式", "QQ拼音皮肤（非结构化版）格式", "结构化文档格式" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));

                // 按钮随选中的格式启用：QQ影音皮肤只能解包
                Control[] buttons = form.Controls.OfType<FlowLayoutPanel>().Single().Controls.Cast<Control>().ToArray();
                // The form is shown before any item is selected, so the list view has a window
                // handle when the selection changes.
                form.Show();
                list.Items[0].Selected = true;
                Assert.Equal(new[] { false, true }, buttons.Select(b => b.Enabled));
                list.Items[2].Selected = true;
                Assert.Equal(new[] { true, true }, buttons.Select(b => b.Enabled));
            }
        }
    }
}
