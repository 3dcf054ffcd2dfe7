// FSLib 库的替身（stand-in）：界面线程未处理异常的提示。
using System.Windows.Forms;

namespace FSLib.Windows.Dialogs
{
    public static class ThreadException
    {
        /// <summary>
        /// 设置界面线程的未处理异常以对话框显示，而不结束程序
        /// </summary>
        public static void SettingUpForm()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) =>
            {
                MessageBox.Show(e.Exception.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
        }
    }
}
