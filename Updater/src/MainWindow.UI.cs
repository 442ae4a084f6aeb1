/*
 * Switches the interface language and rewrites the localized text, and also wraps the launcher's
 * message dialogs. Each language radio button calls ChangeLanguage, which saves the choice, sets
 * LangInfo.Lang and then calls RefreshAllBindings. RefreshAllBindings re-notifies the
 * LocString-backed properties and reassigns every label built with T, because T resolves the text
 * only once, at call time. The dialog helpers all go through ShowLauncherDialog, which moves the
 * call onto the UI thread when needed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Properties;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace Updater
{
    public partial class MainWindow
    {
        #region Language

        /// <summary>
        /// Each radio handler passes its one fixed Languages value to ChangeLanguage.
        /// </summary>
        private void radioButton_RUS_Checked(object sender, RoutedEventArgs e)
        {
            ChangeLanguage(Languages.Rus);
        }

        private void radioButton_ENG_Checked(object sender, RoutedEventArgs e)
        {
            ChangeLanguage(Languages.Eng);
        }

        private void radioButton_THA_Checked(object sender, RoutedEventArgs e)
        {
            ChangeLanguage(Languages.Thai);
        }

        /// <summary>
        /// If saving throws before LangInfo changes, the error message is still shown in the old
        /// language, because T reads LangInfo.Lang at the moment it runs.
        /// </summary>
        private void ChangeLanguage(Languages language)
        {
            try
            {
                // The choice is saved before LangInfo changes, so it persists even if refreshing
                // the bindings later fails.
                Settings.Default.Lang = (int)language;
                Settings.Default.Save();
                LangInfo.Lang = language;
                RefreshAllBindings();
            }
            catch (Exception ex)
            {
                ShowLauncherError(T("Ошибка при смене языка: " + ex.Message, "Language switch error: " + ex.Message, "เกิดข้อผิดพลาดขณะเปลี่ยนภาษา: " + ex.Message));
            }
        }

        /// <summary>
        /// Info and DownloadInfo hold LocStrings, so notifying them is enough for their text to be
        /// re-read. Labels set through T keep the old language until they are assigned again here.
        /// The PvP, Essence and Discord labels are the same in every language.
        /// </summary>
        private void RefreshAllBindings()
        {
            OnPropertyChanged("Info");
            OnPropertyChanged("InfoText");
            OnPropertyChanged("DownloadInfo");
            OnPropertyChanged("DownloadInfoText");

            // Sidebar, server, and auth labels.
            SidebarNewsText.Text = T("УВЕДОМЛЕНИЯ", "NOTIFICATIONS", "การแจ้งเตือน");
            SidebarSettingsText.Text = T("НАСТРОЙКИ", "SETTINGS", "การตั้งค่า");
            MasterAccountTitleText.Text = T("МАСТЕР-АККАУНТ", "MASTER ACCOUNT", "บัญชีหลัก");
            MasterAccountActionText.Text = T("ВОЙТИ", "SIGN IN", "เข้าสู่ระบบ");
            LiveServerModeText.Text = "PVP · HIGH FIVE";
            ServerName1.Text = PvpServerDisplayName;
            EssenceServerModeText.Text = "ESSENCE";
            ServerName2.Text = EssenceServerDisplayName;
            ServerStatus2.Text = GetEssenceStateLabel();
            ServerInfoTitleText.Text = T("ИНФОРМАЦИЯ О СЕРВЕРЕ", "SERVER INFORMATION", "ข้อมูลเซิร์ฟเวอร์");
            ServerChronicleLabelText.Text = T("ХРОНИКИ", "CHRONICLE", "เวอร์ชัน");
            ServerLanguagesLabelText.Text = T("ЯЗЫКИ", "LANGUAGES", "ภาษา");
            ServerTypeLabelText.Text = T("ТИП", "TYPE", "ประเภท");
            ServerPlayersLabelText.Text = T("ИГРОКИ", "PLAYERS", "ผู้เล่น");
            ServerClientLabelText.Text = T("КЛИЕНТ", "CLIENT", "ไคลเอนต์");
            ServerAccountLabelText.Text = T("МАСТЕР-АККАУНТ", "MASTER ACCOUNT", "บัญชีหลัก");
            ServerRatingLabelText.Text = T("ВОЗРАСТ", "AGE", "อายุ");
            RegistrationButton.Content = T("РЕГИСТРАЦИЯ", "REGISTER", "สมัครสมาชิก");
            ForumInfoButton.Content = T("ВСЕ НОВОСТИ", "ALL NEWS", "ข่าวทั้งหมด");
            SiteButton.Content = T("САЙТ", "SITE", "เว็บไซต์");
            SupportActionButton.Content = T("ПОМОЩЬ", "SUPPORT", "ช่วยเหลือ");
            DiscordButton.Content = "DISCORD";
            AuthTitleText.Text = T("ВОЙТИ", "SIGN IN", "เข้าสู่ระบบ");
            AuthSubtitleText.Text = T("МАСТЕР-АККАУНТ", "MASTER ACCOUNT", "บัญชีหลัก");
            AuthEmailLabelText.Text = T("ЭЛЕКТРОННАЯ ПОЧТА", "EMAIL", "อีเมล");
            AuthPasswordLabelText.Text = T("ПАРОЛЬ", "PASSWORD", "รหัสผ่าน");
            AuthRememberText.Text = T("Запомнить меня", "Remember me", "จดจำฉัน");
            AuthRecoveryButton.Content = T("Забыли пароль?", "Forgot password?", "ลืมรหัสผ่าน?");
            AuthSignInButton.Content = T("ВОЙТИ", "SIGN IN", "เข้าสู่ระบบ");
            AuthNoAccountText.Text = T("Нет мастер-аккаунта?", "No master account?", "ยังไม่มีบัญชีหลัก?");
            AuthRegisterButton.Content = T("СОЗДАТЬ АККАУНТ", "CREATE ACCOUNT", "สร้างบัญชี");
            AuthSiteButton.Content = T("САЙТ", "SITE", "เว็บไซต์");
            AuthSupportButton.Content = T("ПОМОЩЬ", "SUPPORT", "ช่วยเหลือ");
            AuthBackButton.ToolTip = T("Назад", "Back", "กลับ");
            ApplySelectedServerUi();

            OnPropertyChanged("VersionText");
            UpdateUITexts();
            // Cached news is reused only when it was loaded for the current language; otherwise
            // null is passed.
            ApplyHomeNews(_isNewsLoaded && _newsLoadedLang == NewsLangCode ? _cachedNewsFeed : null);
            ApplyServerStatus(_cachedServerStatus);
        }

        /// <summary>
        /// Both properties read LangInfo.Lang each time they are used, so they always reflect the
        /// latest switch.
        /// </summary>
        private bool IsRus
        {
            get { return LangInfo.Lang == Languages.Rus; }
        }

        private bool IsThai
        {
            get { return LangInfo.Lang == Languages.Thai; }
        }

        /// <summary>
        /// Follows the same fallback as T, so any language other than Russian or Thai uses "en".
        /// RefreshAllBindings compares this code with _newsLoadedLang to decide whether the cached
        /// news can be reused.
        /// </summary>
        private string NewsLangCode
        {
            get
            {
                switch (LangInfo.Lang)
                {
                    case Languages.Rus:
                        return "ru";
                    case Languages.Thai:
                        return "th";
                    default:
                        return "en";
                }
            }
        }

        /// <summary>
        /// Any language other than Russian or Thai falls back to English.
        /// </summary>
        private string T(string rus, string eng, string thai)
        {
            switch (LangInfo.Lang)
            {
                case Languages.Rus:
                    return rus;
                case Languages.Thai:
                    return thai;
                default:
                    return eng;
            }
        }

        /// <summary>
        /// A LocString keeps all three translations, so bound text can follow later language
        /// changes. T picks a single string at call time.
        /// </summary>
        private LocString Loc(string rus, string eng, string thai)
        {
            return new LocString(rus, eng, thai);
        }

        #endregion

        #region Dialogs and Info

        /// <summary>
        /// With no extra arguments, the dialog shows an OK button and an information icon. A null
        /// title becomes the launcher's fixed caption. The recursive Invoke runs the same method
        /// again on the UI thread, where CheckAccess passes.
        /// </summary>
        private MessageBoxResult ShowLauncherDialog(
            string message,
            string title = null,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.Information)
        {
            // Calls from background threads are marshalled to the UI thread synchronously, so the
            // caller still receives the dialog result.
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(
                    () => ShowLauncherDialog(message, title, buttons, image));
            }

            return NotificationWindow.Show(
                this,
                message,
                title ?? "RaldaRa Launcher",
                buttons,
                image);
        }

        private void ShowLauncherInfo(string message, string title = null)
        {
            ShowLauncherDialog(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// When no title is given, the localized word for "Error" is used as the title.
        /// </summary>
        private void ShowLauncherError(string message, string title = null)
        {
            ShowLauncherDialog(
                message,
                title ?? T("Ошибка", "Error", "ข้อผิดพลาด"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        /// <summary>
        /// Returns true only when the result is Yes; any other result gives false.
        /// </summary>
        private bool AskLauncherYesNo(string message, string title = null)
        {
            return ShowLauncherDialog(
                message,
                title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// A display version with surrounding spaces, such as " 2.1 ", is returned trimmed as
        /// "2.1".
        /// </summary>
        private string GetUpdateDisplayVersion(UpdateConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config?.UpdaterDisplayVersion))
            {
                return config.UpdaterDisplayVersion.Trim();
            }

            // A non-blank display version wins; otherwise the numeric version is used, or the
            // built-in one when there is no config.
            return config != null ? config.UpdaterVersion.ToString() : DISPLAY_VERSION;
        }

        #endregion
    }
}
