/*
 * The display modes for a screen; the example host parses its third command-line argument into one
 * of them.
 */
namespace Zenrolor.Gui.Common
{
    /// <summary>
    /// 显示窗体的方式
    /// </summary>
    public enum FormShowType
    {
        EmbedMainWorkbench,
        UnEmbedMainWorkbench,
        DialogUnEmbedMainWorkbench,
        DoubleShow,
        AutoHire
    }
}
