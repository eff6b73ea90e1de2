// Stand-in for the IpField control of the IPUserControls library, which is not served here.
using System.Windows.Controls;

namespace IPUserControls
{
    /// <summary>
    /// An editable field for one IPv4 address.
    /// </summary>
    public class IpField : TextBox
    {
        public string IpAddress
        {
            get { return Text; }
            set { Text = value; }
        }
    }
}
