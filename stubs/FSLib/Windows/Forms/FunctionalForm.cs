// FSLib 库的替身（stand-in）：常用的提示框。
using System.Windows.Forms;

namespace FSLib.Windows.Forms
{
    public static class FunctionalForm
    {
        /// <summary>
        /// 显示信息提示框
        /// </summary>
        /// <param name="message">信息</param>
        public static void Infomation(string message)
        {
            MessageBox.Show(message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
