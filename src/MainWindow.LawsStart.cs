/*
 * Builds the laws section of the main window and gates it behind a one-time password dialog.
 * InitializeLawsFeature creates the cache and index stores, loads the saved catalog and list
 * cache, and creates the service with a browser-backed HTML fetcher. It then defines the branches
 * and their search plans, seeds a first list from the older index cache, and adds the page to the
 * window. The branches must exist before seeding, because seeding reads the first branch.
 * _lawsPilotUnlocked is shared: once set, later access checks in this window return at once.
 */
using baa;
using Microsoft.Web.WebView2.Core;
using talrorix.Laws;
using Microsoft.Win32;
using System;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace talrorix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true at once after a successful entry in this window's lifetime. Otherwise it
        /// shows a modal dialog and returns true only when the typed text matches the expected
        /// string exactly (ordinal, case-sensitive). Cancel, Escape or closing the dialog returns
        /// false and leaves the flag unset, so the dialog appears again on the next call.
        /// </summary>
        private bool EnsureLawsPilotAccess()
        {
            // Only the enter handler below sets this flag, and nothing here clears it.
            if (_lawsPilotUnlocked)
            {
                return true;
            }

            // The dialog is owned by the main window and centred on it. It lays out right to left,
            // while the password box below is forced left to right.
            var dialog = new Window
            {
                Title = Strings.X82654d9a94e711f186b70fee51f41eff(),
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                FlowDirection = FlowDirection.RightToLeft,
                MinWidth = 410,
                WindowStyle = WindowStyle.ToolWindow
            };
            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock
            {
                Text = Strings.X523c696473c2b2f17eca77401eb065fc(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });
            // MaxLength stops input at DailyRecoveryTagLength characters, so longer text cannot be
            // typed or pasted.
            var password = new PasswordBox { Height = 34, MaxLength = DailyRecoveryTagLength, FlowDirection = FlowDirection.LeftToRight };
            root.Children.Add(password);
            var error = new TextBlock { Foreground = new SolidColorBrush(Colors.Firebrick), Margin = new Thickness(0, 9, 0, 8), TextWrapping = TextWrapping.Wrap };
            root.Children.Add(error);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var enter = new Button { Content = Strings.X1cca8f40ed066967fc80f98e60cfcb91(), Width = 96, Height = 34, Margin = new Thickness(4) };
            var cancel = new Button { Content = Strings.X2cda44995e2cb57256f756f9c5d197d1(), Width = 96, Height = 34, Margin = new Thickness(4) };
            enter.Click += delegate
            {
                // The entry is compared before the box is cleared, so the typed text does not stay
                // in the control whichever way the check goes.
                var submitted = String.Equals(password.Password, Strings.Xd8968f9e90a2273caeea7731e22f559b(), StringComparison.Ordinal);
                password.Clear();
                if (submitted)
                {
                    _lawsPilotUnlocked = true;
                    // Setting DialogResult closes the modal dialog, and ShowDialog then returns
                    // this value.
                    dialog.DialogResult = true;
                }
                else
                {
                    // A wrong entry keeps the dialog open, shows the error text and puts focus
                    // back in the empty box for another try.
                    error.Text = Strings.X5a906c8db3341e05144f59455d598ce9();
                    password.Focus();
                }
            };
            cancel.Click += delegate { dialog.DialogResult = false; };
            // Enter raises the button's ClickEvent so it runs the same check as clicking. Marking
            // the key as handled stops it from being processed further.
            password.KeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs args)
            {
                if (args.Key == System.Windows.Input.Key.Enter)
                {
                    args.Handled = true;
                    enter.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
                else if (args.Key == System.Windows.Input.Key.Escape)
                {
                    args.Handled = true;
                    dialog.DialogResult = false;
                }
            };
            actions.Children.Add(enter);
            actions.Children.Add(cancel);
            root.Children.Add(actions);
            dialog.Content = root;
            // Focus is set once the dialog has loaded, so the user can start typing straight away.
            dialog.Loaded += delegate { password.Focus(); };
            // ShowDialog returns a nullable bool, so comparing with true turns both null and false
            // into false.
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// The order of steps matters: the stores come first because loading and seeding use them,
        /// and the branches come before seeding. Any exception stops the remaining steps and is
        /// shown as a warning, so the laws page may never be added or registered.
        /// </summary>
        private void InitializeLawsFeature()
        {
            try
            {
                _lawsCacheStore = new LawCacheStore();
                _lawsIndexStore = new LawIndexStore();
                _lawLibraryCatalog = _lawsCacheStore.LoadLibraryCatalog();
                _lawsListCache = _lawsCacheStore.LoadListCache();
                // The service gets its pages through GetQavaninHtmlWithBrowserAsync, which is
                // passed in as a delegate.
                _lawsService = new QavaninService(GetQavaninHtmlWithBrowserAsync);
                BuildLawBranchDefinitions();
                SeedSelectedListFromLegacyCache();
                _lawsPage = BuildLawsPage();
                MainContentContainer.Children.Add(_lawsPage);
                // The page is registered in _frames under a fixed key after it has been added to
                // the content container.
                _frames.Add(Strings.X181badbedac297cb3f5baf2b57e72e08(), _lawsPage);
                SelectInitialLawBranch();
                BeginInitializeLawIndex();
                BeginCommandLineLawIndexSyncIfRequested();
            }
            catch (Exception ex)
            {
                MessageBox.Show("بخش قوانین و مقررات راه‌اندازی نشد: " + ex.Message, "قوانین و مقررات", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The list is cleared first, so calling this again replaces the branches instead of
        /// duplicating them. It defines eight branches, each with a key, title, description and two
        /// or three plans. The two flags on each plan choose laws and/or regulations; for example,
        /// the fifth branch searches regulations only.
        /// </summary>
        private void BuildLawBranchDefinitions()
        {
            _lawBranches.Clear();
            _lawBranches.Add(Branch(Strings.X964a1178859a505fbccb88c720d8299a(), Strings.X473279e3d46c084023ae31cbbac1a015(), Strings.X6b7a07fb61409d5641687b324cf8e6f7(),
                Plan(Strings.X4fe6b5172cfec422177b7254cdcc7af2(), true, true),
                Plan(Strings.Xe12258a403a88fcc30559fac248aa344(), true, true),
                Plan(Strings.Xf9431c9a3cc25e970377e904bf5f718a(), true, true)));
            _lawBranches.Add(Branch(Strings.X482f17e9c9904c52e74193b5509cc222(), Strings.Xab25a195e6e9263a4e92e2b07be67ffd(), Strings.X791847efd0ae8697661dcbb9dd28df10(),
                Plan(Strings.X967d3efec37874412b40692d898a6212(), true, false),
                Plan(Strings.Xe12258a403a88fcc30559fac248aa344(), true, false),
                Plan(Strings.Xf9431c9a3cc25e970377e904bf5f718a(), true, false)));
            _lawBranches.Add(Branch(Strings.Xde9697fe7ed04e8155e94eafa1fc3d36(), Strings.X52393217f96763ce319e0e9892e55126(), Strings.X7b26fc18012a698670922a27cc56d175(),
                Plan(Strings.X52393217f96763ce319e0e9892e55126(), true, false),
                Plan(Strings.Xe596594fef6985b2209e0895666ba465(), true, false)));
            _lawBranches.Add(Branch(Strings.Xec6010b9c6ff87d0db2461db472a4ac7(), Strings.X06acfc32521630a112f018583845f516(), Strings.Xf95b58698ba14ba73e493f680fa184da(),
                Plan(Strings.X06acfc32521630a112f018583845f516(), true, false),
                Plan(Strings.X4cbc505fd00601d582f487f62023606f(), true, false)));
            _lawBranches.Add(Branch(Strings.X7cb074767e834d269c333f21ea8b33f4(), Strings.X7d03505dd86a2bf0ffac18dede888f4f(), Strings.X44a6a1c08ae93081748acbc09507645f(),
                Plan(Strings.Xf05219ec19da4c8c8ce886a6769bb50d(), false, true),
                Plan(Strings.X54106e2994e8c84c22480271010ead11(), false, true),
                Plan(Strings.X25d47d58f7bf680222767f7e309dd711(), false, true)));
            _lawBranches.Add(Branch(Strings.X658b72159ee08097d25df757dfde8620(), Strings.Xae217f5464635d232233bf8740a14286(), Strings.X762af66b4388d6e479a353c92a21412e(),
                Plan(Strings.Xac5fab04804dd6cf8178b595948647bd(), true, false),
                Plan(Strings.Xddd0af39b01fd2eb033e8de48f61b3cb(), true, false),
                Plan(Strings.X8df9c039cceb650fc20446ba967bc11d(), true, false)));
            _lawBranches.Add(Branch(Strings.X1e2be25c396e8351116d38aed6b0632f(), Strings.X8556c674e76bcb08e9aa9fafb463f051(), Strings.Xc73cbc7e2da9c4a9397fb12979d48f4b(),
                Plan(Strings.X9a2edd99c7352c8c1cbff1ed00c3125a(), false, true),
                Plan(Strings.X41de117373be3374a02f1bc87ed9e066(), false, true),
                Plan(Strings.Xd0f81d1dab3f1df798f90a55a7e435b6(), false, true)));
            // The last branch mixes flags: its first two plans search both laws and regulations,
            // and the third searches regulations only.
            _lawBranches.Add(Branch(Strings.X449bf5dbe844baa6b4fa343bde6560d2(), Strings.X35f0c8a67a84482a65af336ab8c2d02f(), Strings.X04fc9239fbf3976ebb1469c9211b1aa6(),
                Plan(Strings.LastBranchFirstPlanPhrase(), true, true),
                Plan(Strings.X2dac0171560fff3daf1c47668e7c3d9b(), true, true),
                Plan(Strings.Xe9f0956e10937b3e45ec3338c1e81b02(), false, true)));
        }

        /// <summary>
        /// The params array is copied into a new list, so later changes to the array do not reach
        /// the definition.
        /// </summary>
        private static LawBranchDefinition Branch(string key, string title, string description, params LawSearchPlan[] plans)
        {
            return new LawBranchDefinition
            {
                Key = key,
                Title = title,
                Description = description,
                Plans = plans.ToList()
            };
        }

        private static LawSearchPlan Plan(string phrase, bool law, bool regulation)
        {
            return new LawSearchPlan { Phrase = phrase, IncludeLaw = law, IncludeRegulation = regulation };
        }

        /// <summary>
        /// Does nothing when FindLawList already returns a list for the checked key. It also does
        /// nothing when the legacy index is missing, has no law list, or that list is empty.
        /// </summary>
        private void SeedSelectedListFromLegacyCache()
        {
            if (FindLawList(Strings.Xbdfc166181cbaa4e7c31e7fa8aee8ef5()) != null)
            {
                return;
            }

            var index = _lawsCacheStore.LoadIndex();
            if (index == null || index.Laws == null || index.Laws.Count == 0)
            {
                return;
            }

            // First() assumes BuildLawBranchDefinitions has already filled _lawBranches; with an
            // empty list it would throw.
            var branch = _lawBranches.First();
            // Keeps laws related to the first branch, puts the newest normalized approval date
            // first, and takes at most 30. For example, 45 matches give the 30 newest, and 0
            // matches end without saving.
            var items = index.Laws
                .Where(delegate(LawRecord item) { return IsLawRelatedToBranch(item, branch); })
                .OrderByDescending(delegate(LawRecord item) { return NormalizeLawDate(item.ApproveDate); })
                .Take(30)
                .ToList();
            if (items.Count == 0)
            {
                return;
            }

            // The entry is keyed by a fixed prefix plus the branch key. It is stored with NextPage
            // 1 and HasMore true, however many items were found.
            _lawsListCache.Lists.Add(new LawListCacheEntry
            {
                Key = Strings.X8889d60fe38f793c9a4b75465a202622() + branch.Key,
                Title = branch.Title,
                Items = items,
                NextPage = 1,
                HasMore = true
            });
            // The updated list cache is saved at once, so the seeded entry persists beyond this
            // session.
            _lawsCacheStore.SaveListCache(_lawsListCache);
        }
    }
}
