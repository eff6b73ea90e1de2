/*
 * Shows a settings window prefilled from its caller's search type, code, host, port and network
 * adapter, and copies the edited values into settingsObject for the caller to read after closing.
 * The adapter list holds only interfaces whose status is Up, and the given address's owner is
 * preselected. Picking an adapter stores its IPv4 address at once, while the other fields are
 * stored only by ChangeSettings, which also sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using static JaldeTec.MainWindow;
using System.Net;
using System.Net.NetworkInformation;

namespace JaldeTec
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// The searchType argument is used directly as an index into searchTypeList, so 0, 1 and 2
        /// mean UDP, TCP and MAC; host and port only reach settingsObject through ChangeSettings.
        /// </summary>
        public SettingsDialog(string host, string port, int searchType, string searchCode, IPAddress nwAdapter)
        {
            InitializeComponent();
            cmbSearchType.ItemsSource = searchTypeList;
            cmbSearchType.SelectedIndex = searchType;
            this.tbSearchCode.Text = searchCode;
            this.tbSearchPort.Text = port;
            this.tbSearchHost.Text= host;
            this.settingsObject.searchType = searchType;
            this.settingsObject.searchCode = searchCode;
            this.LoadNetworkInterfaces(nwAdapter);
        }

        /// <summary>
        /// Returns the position of the first Up interface owning a unicast address equal to
        /// ipAddress, or 0 when none matches, so the first interface is the default. The index fits
        /// the combo box only while this list comes out in the same order as the one built in
        /// LoadNetworkInterfaces.
        /// </summary>
        private int SetIndexByIPAddress(IPAddress ipAddress)
        {
            var upNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                .ToList();

            for (int i = 0; i < upNetworkInterfaces.Count; i++)
            {
                var networkInterface = upNetworkInterfaces[i];
                var ipAddresses = networkInterface.GetIPProperties().UnicastAddresses;

                foreach (var ip in ipAddresses)
                {
                    if (ip.Address.Equals(ipAddress))
                    {
                        return i;
                    }
                }
            }
            return 0;
        }

        private void LoadNetworkInterfaces(IPAddress nwAdapter)
        {
            var upNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
            .ToList();

            NetworkInterfaceComboBox.ItemsSource = upNetworkInterfaces;
            NetworkInterfaceComboBox.DisplayMemberPath = "Name"; // To display interface names
            NetworkInterfaceComboBox.SelectedIndex = SetIndexByIPAddress(nwAdapter);
        }

        /// <summary>
        /// Takes the first IPv4 unicast address of the chosen interface; when there is none, the
        /// user is told and settingsObject.nwAdapter keeps its previous value.
        /// </summary>
        private void OnCmbNiChange(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            var selectedNetworkInterface = comboBox.SelectedItem as NetworkInterface;
            var ipv4Address = selectedNetworkInterface.GetIPProperties().UnicastAddresses
                .FirstOrDefault(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address;

            if (ipv4Address != null)
            {
                settingsObject.nwAdapter = ipv4Address;
            }
            else
            {
                MessageBox.Show("No IPv4 address found for the selected network interface.");
            }
        }

        List<string> searchTypeList = new List<string>()
        {
            "UDP",
            "TCP", 
            "MAC"
        };
        public Settings settingsObject = new Settings();
        /// <summary>
        /// Index 2 (MAC) shows only host, index 1 (TCP) shows host and port, and any other index,
        /// including 0 (UDP), hides both.
        /// </summary>
        private void OnCmbSearchTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            var cmb = sender as System.Windows.Controls.ComboBox;

            if (cmb.SelectedIndex == 2)
            {
                this.lbSearchHost.Visibility = Visibility.Visible;
                this.lbSearchPort.Visibility = Visibility.Hidden;
                this.tbSearchHost.Visibility = Visibility.Visible;
                this.tbSearchPort.Visibility = Visibility.Hidden;
            }
            else if (cmb.SelectedIndex == 1)
            {
                this.lbSearchHost.Visibility = Visibility.Visible;
                this.lbSearchPort.Visibility = Visibility.Visible;
                this.tbSearchHost.Visibility = Visibility.Visible;
                this.tbSearchPort.Visibility = Visibility.Visible;
            }
            else
            {
                this.lbSearchHost.Visibility = Visibility.Hidden;
                this.lbSearchPort.Visibility = Visibility.Hidden;
                this.tbSearchHost.Visibility = Visibility.Hidden;
                this.tbSearchPort.Visibility = Visibility.Hidden;
            }

        }

        /// <summary>
        /// The adapter is not read here because it was stored when it was picked. A true
        /// DialogResult tells the caller the dialog was confirmed rather than left through
        /// ExitSettings.
        /// </summary>
        private void ChangeSettings(object sender, RoutedEventArgs e)
        {
            this.settingsObject.searchCode = tbSearchCode.Text;
            this.settingsObject.searchType = cmbSearchType.SelectedIndex;
            this.settingsObject.searchHost = tbSearchHost.Text;
            this.settingsObject.searchPort = tbSearchPort.Text;
            DialogResult = true;    
            Close();
        }

        private void ExitSettings(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
