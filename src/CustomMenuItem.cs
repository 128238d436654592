using System.Windows.Forms;

namespace velrito.winclient.WinClientEA
{
    /// <summary>
    /// A server menu entry of the tray menu. The id links the item to its MenuItemBean.
    /// </summary>
    public class CustomMenuItem : MenuItem
    {
        private string id;

        public void setId(string id)
        {
            this.id = id;
        }

        public string getId()
        {
            return id;
        }
    }
}
