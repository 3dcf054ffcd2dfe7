/*
 * Event data holding a single string, used for the action and progress text that handlers report.
 */
using System;

namespace UniversalPackageBuilder.Lib
{
    /// <summary>
    /// 带有一个字符串参数的事件数据
    /// </summary>
    public class StringParaEventArgs : EventArgs
    {
        public StringParaEventArgs(string param)
        {
            this.Param = param;
        }

        public string Param { get; private set; }
    }
}
