/*
 * Holds timing constants, a helper that moves keyboard focus to the chosen server's button, and a
 * small record grouping the data of a pending client update.
 */
using K4os.Hash.xxHash;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Resources;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using Updater.DataContractModels;
using Updater.Localization;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Updater
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private static readonly TimeSpan ClientUpdateCheckInterval = TimeSpan.FromHours(2);
        private static readonly TimeSpan ServerStatusRefreshInterval = TimeSpan.FromSeconds(10);

        private void FocusSelectedServerButton()
        {
            // The Essence button is chosen when `_isEssenceSelected` is true; otherwise the Live
            // button is chosen.
            var button = _isEssenceSelected ? EssenceServerButton : LiveServerButton;

            // If the chosen button is null, the method does nothing and no exception is thrown.
            if (button == null)
            {
                return;
            }

            button.Focus();
        }

        /// <summary>
        /// Keeps a root path, a patch URL and update info together as one value; its fields are set
        /// directly and are not checked.
        /// </summary>
        private sealed class PendingClientUpdate
        {
            public string Root;
            public string PatchUrl;
            public UpdateInfoModel Info;
        }
    }
}
