/*
 * Runs a desktop window that looks up a VK user, gathers the ids of pages tied to that user (their
 * subscriptions, their friends and their groups), and then queries each page's wall through the VK
 * API for post links that match the user's id and a chosen number of hours. At startup it
 * authorizes, checks for updates on a background thread and loads a random caption. Looking up an
 * id fills the user fields and the pages list, then slides the main grid to the results panel.
 * Start launches a worker thread that reads pages, id, hours and token, and posts results back
 * through the Dispatcher. The working flag and the shared xml field tie the UI handlers to that
 * worker.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Net;
using System.IO;
using System.Xml;
using System.Media;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Threading;
using saveForm = System.Windows.Forms.SaveFileDialog;
using Process = System.Diagnostics.Process;
using System.Reflection;
using System.Diagnostics;

namespace LikeChecker
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced by Auth with the first line of token.txt or the token from the dialog, then
        /// appended to most API URLs.
        /// </summary>
        string token = "YOUR_ACCESS_TOKEN";
        bool authorized;
        /// <summary>
        /// Set when a check starts and cleared on the UI thread at the end of GetLikedList.
        /// Handlers that would reuse pages, xml or the grid return early while it is set.
        /// </summary>
        bool working;
        /// <summary>
        /// Static because the static GetXML reads it. It is set only when the window closes during
        /// a check, so requests failing from the abort show no dialog.
        /// </summary>
        static bool canceling;

        /// <summary>
        /// Shared by the lookup methods and the checker thread. Each GetXML caller overwrites it,
        /// which is why a lookup is refused while a check is running.
        /// </summary>
        System.Xml.XmlDocument xml;
        System.Xml.XmlNode node;

        /// <summary>
        /// Data of the user loaded last. LoadInfo and the Get* methods fill these fields, and the
        /// checker thread and the report read them.
        /// </summary>
        int id;
        int sex;
        string photo_url;
        int subscr;
        int groups;
        int friends;
        int hours;
        /// <summary>
        /// Owner ids to scan, in fill order: subscriptions, friends, then groups. Group ids are
        /// stored with a leading "-", and user ids are stored bare.
        /// </summary>
        List<string> pages = new List<string>();

        /// <summary>
        /// A Thread cannot be restarted, so btn_Start creates a fresh instance for every run. The
        /// instance created here is never started, so IsAlive stays false until the first check.
        /// </summary>
        Thread checker;

        public MainWindow()
        {
            InitializeComponent();

            new Thread(new ThreadStart(() => { CheckUpdates(); })).Start();
            // Runs on the UI thread and may block in a modal dialog. It runs before the caption
            // thread starts, so that request already carries the chosen token.
            Auth(); //Авторизация в ВК

            new Thread(new ThreadStart(() => {GetRandomString(); })).Start(); //Выбор и загрузка случайной строки
            checker = new Thread(new ThreadStart(() => { GetLikedList(); })); //Главная функция
            checker.Priority = ThreadPriority.Highest;

            text_ID.Focus(); //Фокус на поле ввода ID

            #region Привести элементы к определенному виду и повесить обработчики
            grid_Main.Margin = new Thickness(0, 0, 0, 0);
            listbox_Links.Visibility = System.Windows.Visibility.Hidden;
            btn_Save.Visibility = System.Windows.Visibility.Hidden;
            image_droid.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler((object sender, System.Windows.Input.MouseButtonEventArgs e) =>
                {
                    Process.Start("https://play.google.com/store/apps/details?id=com.ixbero.likechecker");
                });
            link_Site.Click += new RoutedEventHandler((object sender, RoutedEventArgs e) => { Process.Start("http://ixbero.example"); });
            link_Auth.Click += new RoutedEventHandler((object sender, RoutedEventArgs e) =>
            {
                // Without the file, Auth takes the branch that shows the login dialog again and
                // rewrites token.txt.
                File.Delete("token.txt");
                Auth();
            });
            link_Up.Click += new RoutedEventHandler((object sender, RoutedEventArgs e) =>
                {
                    // A top margin of 0 shows the input panel, and -450 (set after a successful
                    // lookup) shows the results panel.
                    if (working) return; //Во время проверки назад не уйти
                    GetRandomString();
                    MoveGrid(0, 250, grid_Main);
                    text_ID.Text = "";
                    text_ID.Focus();
                });
            image_Friends.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler((object sender, System.Windows.Input.MouseButtonEventArgs e) =>
            {
                // Toggles the friends picker. When it closes, focus returns to the ID box so
                // typing can continue.
                if (list_Friends.Visibility == System.Windows.Visibility.Hidden)
                    list_Friends.Visibility = System.Windows.Visibility.Visible;
                else
                {
                    list_Friends.Visibility = System.Windows.Visibility.Hidden;
                    text_ID.Focus();
                }
            });
            // The photo caption slides up to 150 only while no check runs. Leaving the photo
            // always slides it back to 175.
            grid_Photo.MouseEnter += new System.Windows.Input.MouseEventHandler((object sender, System.Windows.Input.MouseEventArgs e) => { if (!working) MoveGrid(150, 200, grid_LabelPhoto); });
            grid_Photo.MouseLeave += new System.Windows.Input.MouseEventHandler((object sender, System.Windows.Input.MouseEventArgs e) => { MoveGrid(175, 200, grid_LabelPhoto); });

            listbox_Links.SelectionChanged += new SelectionChangedEventHandler((object sender, SelectionChangedEventArgs e) =>
                {
                    // Clearing the list while an item is selected also raises this event. At that
                    // point the list is empty and SelectedItem is null, so the count check skips
                    // the cast.
                    if (listbox_Links.Items.Count != 0)
                        Process.Start(((ListBoxItem)listbox_Links.SelectedItem).Content.ToString());
                });
            btn_Save.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler((object sender, System.Windows.Input.MouseButtonEventArgs e) =>
                {
                    // The report uses the id and hours fields as set by the last lookup and run,
                    // together with the links currently listed.
                    GenerateReport(id, label_Name.Text, hours, listbox_Links.Items);
                });
            this.Closed += new EventHandler((object sender, EventArgs e) => 
            {
                // Abort on a suspended thread throws ThreadStateException in the caller, so a
                // paused check is resumed instead.
                if (checker.IsAlive)
                {
                    canceling = true;
                    try { checker.Abort(); } 
                    catch (ThreadStateException) { checker.Resume(); }
                }
            });
            #endregion
        }

        /// <summary>
        /// Проверка обновлений programm version
        /// </summary>
        void CheckUpdates()
        {
            // Deletes any updater left from a previous run, shows this build's product version in
            // the title, then compares it with the published version.
            try
            {
                if (File.Exists("updater.exe"))
                    File.Delete("updater.exe");
                WebClient wc = new WebClient();
                // ProductVersion must be in a format that Version can parse. Otherwise the
                // exception ends the whole check with the message below.
                Version c_version = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion);
                this.Dispatcher.Invoke(new Action(() => { this.Title += c_version.ToString(); }));
                // Takes the fourth colon-separated field of the downloaded text. For the text
                // "a:b:c:2.1.0", it compares against 2.1.0.
                Version n_version = new Version(wc.DownloadString("https://www.ixbero.example/programs/versions.txt").Split(':')[3]);
                if (n_version > c_version)
                {
                    wc.DownloadFile("https://www.ixbero.example/programs/updater.exe", "updater.exe");
                    File.SetAttributes("updater.exe", FileAttributes.Hidden);
                    // The updater receives this program's executable name in quotes. The " *"
                    // appended to the title marks that an update was started.
                    Process.Start("updater.exe", "\"" + "VK LikeChecker.exe" + "\"");
                    this.Dispatcher.Invoke(new Action(() => { this.Title += " *"; }));
                }
            }
            catch (Exception)
            {
                // Any failure, whether network, file or parse, ends up here with one message.
                MessageBox.Show("Не удалось проверить обновления");
            }
        }

        /// <summary>
        /// loads token.txt, checks it, and writres new if need
        /// </summary>
        void Auth()
        {
            try
            {
                // A first line of "0" or an empty line means login was declined earlier. In that
                // case the window stays unauthorized without showing the dialog.
                if (File.Exists("token.txt"))
                {
                    StreamReader rd = new StreamReader("token.txt");
                    string c_token = rd.ReadLine();
                    rd.Close();
                    if (c_token == "0" || c_token == "")
                        authorized = false;
                    else
                    {
                        token = c_token;
                        authorized = true;
                    }
                }
                else
                {
                    // When there is no token file, the dialog decides. The result is stored, with
                    // "0" standing for a declined login, so the next start reads it instead of
                    // asking again.
                    string c_token;
                    Auth frm_auth = new Auth();
                    frm_auth.ShowDialog();
                    if (!frm_auth.no_auth)
                    {
                        c_token = frm_auth.token;
                        token = c_token;
                        authorized = true;
                    }
                    else
                        c_token = "0";
                    StreamWriter wr = new StreamWriter("token.txt");
                    wr.WriteLine(c_token);
                    wr.Close();
                }
                // The friends picker and its loading thread exist only with a token. Otherwise a
                // label about authorization is shown instead.
                if (authorized)
                {
                    image_Friends.Visibility = System.Windows.Visibility.Visible;
                    new Thread(new ThreadStart(() => { GetFriendsList(); })).Start();
                    label_Auth.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    image_Friends.Visibility = System.Windows.Visibility.Hidden;
                    label_Auth.Visibility = System.Windows.Visibility.Visible;
                }
            }
            catch (Exception e) { MessageBox.Show(e.Message, e.Source); }
        }

        /// <summary>
        /// Загружает и проверяет xml с сайта
        /// </summary>
        /// <param name="url">Адрес</param>
        /// <returns>Веб-документ XmlDocument</returns>
        public static XmlDocument GetXML(string url)
        {
            HttpWebRequest request;
            HttpWebResponse response;
            try
            {
                 request = (HttpWebRequest)WebRequest.Create(url);
                 response = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception)
            {
                if (!canceling)
                    MessageBox.Show("Сервер API Вконтакте по каким-то причинам недоступен", "", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs or entities are not fetched while loading.
            doc.XmlResolver = null;
            try
            {
                doc.Load(new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8));
            }
            catch (Exception)
            {
                // Builds a response element holding one item with the text "time mismatch".
                // GetLikedList treats that item as the end of a wall, so a parse failure stops
                // that wall's paging.
                XmlDocument newdoc = new XmlDocument();
                XmlNode node = newdoc.CreateElement("response");
                newdoc.AppendChild(node);
                XmlNode item = newdoc.CreateElement("item");
                item.InnerText = "time mismatch";
                node.AppendChild(item);
                doc = newdoc;
            }
            response.Close();
            // SelectNodes on the document matches only a root element named error. Error documents
            // therefore return null and become an invalid-input flash or a retry.
            if (doc.SelectNodes("error").Count != 0)
                return null;
            return doc;
        }

        /// <summary>
        /// Загружает и устанавливает случайную строку
        /// </summary>
        void GetRandomString()
        {            
            // Runs on a background thread. Only the UI update is marshalled through Invoke.
            XmlDocument doc = GetXML("https://api.vk.com/method/execute.strings.xml?access_token=" + token);
            if (doc == null)
                return;
            XmlNodeList strings = doc.GetElementsByTagName("item");
            this.Dispatcher.Invoke(new Action(() =>
                {
                    label_RandomString.Text = strings[new Random().Next(strings.Count)].InnerText;

                    //Анимация
                    SolidColorBrush brush = new SolidColorBrush(((SolidColorBrush)label_RandomString.Foreground).Color);
                    brush.Opacity = 0;
                    label_RandomString.Foreground = brush;
                    brush.BeginAnimation(SolidColorBrush.OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(300))));
                }));
        }

        void GetFriendsList()
        {
            // Requests the token owner's friends with their small photos. A user element that
            // lacks any read field throws inside the loop and is simply left out.
            XmlDocument doc = GetXML("https://api.vk.com/method/friends.get.xml?order=hints&fields=photo_50&access_token=" + token);
            if (doc == null)
                return;
            foreach (XmlNode item in doc.GetElementsByTagName("user"))
            {
                try
                {
                    string photo = item.SelectSingleNode("photo_50").InnerText;
                    string name = item.SelectSingleNode("first_name").InnerText + " " + item.SelectSingleNode("last_name").InnerText;
                    string id = item.SelectSingleNode("uid").InnerText;
                    this.Dispatcher.Invoke(new Action(() => { list_Friends.Items.Add(new FriendItem(photo, name, id)); }));
                }
                 catch (Exception) { }
            }
            // Choosing a friend copies their uid into the ID box with the caret at the end, then
            // closes the picker.
            list_Friends.PreviewMouseUp += new System.Windows.Input.MouseButtonEventHandler((object sender, System.Windows.Input.MouseButtonEventArgs e) => 
            {
                if (list_Friends.SelectedItem == null) return;
                text_ID.Text = ((FriendItem)list_Friends.SelectedItem).id;
                text_ID.SelectionStart = text_ID.Text.Length;
                text_ID.Focus();
                list_Friends.Visibility = System.Windows.Visibility.Hidden; 
            });
        }

        /// <summary>
        /// Picks one of three word forms from the last two digits: [0] for a final 1, [1] for a
        /// final 2–4, and [2] otherwise, including for 11–19. For example, 21 gives [0], 112 (which
        /// becomes 12) gives [2], and 3 gives [1].
        /// </summary>
        string GetNumEnding(int iNumber, string[] aEndings)
        {
            string sEnding;
            iNumber = iNumber % 100;
            if (iNumber >= 11 && iNumber <= 19)
                sEnding = aEndings[2];
            else
            {
                int iLastNum = iNumber % 10;
                switch (iLastNum)
                {
                    case 1: sEnding = aEndings[0]; break;
                    case 2: case 3: case 4: sEnding = aEndings[1]; break;
                    default: sEnding = aEndings[2]; break;
                }
            }
            return sEnding;
        }

        void InvalidText(Control c)
        {
            SolidColorBrush brush = new SolidColorBrush();
            // SpeedRatio 0.25 stretches the 80 ms animation to 320 ms each way. With AutoReverse
            // the whole flash lasts 640 ms and ends back on white.
            ColorAnimation an = new ColorAnimation(Colors.White, (Color)ColorConverter.ConvertFromString("#ff8e8e"), new Duration(TimeSpan.FromMilliseconds(80)));
            an.AutoReverse = true;
            an.SpeedRatio = 0.25;
            an.DecelerationRatio = 0.25;
            c.Background = brush;
            brush.BeginAnimation(SolidColorBrush.ColorProperty, an);
        }

        void MoveGrid(int to, int time, Grid grid)
        {
            // Animates only the top margin from its current value, so a slide started
            // mid-animation continues from where the grid is. A quarter of the time is spent
            // accelerating and a quarter decelerating.
            ThicknessAnimation an = new ThicknessAnimation(grid.Margin, new Thickness(0, to, 0, 0), new Duration(TimeSpan.FromMilliseconds(time)));
            an.AccelerationRatio = 0.25;
            an.DecelerationRatio = 0.25;
            grid.BeginAnimation(Grid.MarginProperty, an);
        }

        private void RoundShapeButton_PreviewMouseDown_1(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (working) return; //pages и xml заняты идущей проверкой
            // The ID box text is sent as user_ids, so whatever identifier the API accepts there
            // works.
            string url = "https://api.vk.com/method/users.get.xml?user_ids=" + text_ID.Text + "&fields=photo_200,photo_100,sex";
            xml = GetXML(url);
            if (xml != null)
            {
                try
                {
                    // LoadInfo runs inside the try because missing or non-numeric fields make
                    // SelectSingleNode or int.Parse throw. The grid still slides to the results
                    // panel after such an error.
                    node = xml.SelectSingleNode("response/user");
                    LoadInfo();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("При загрузке данных что-то пошло не так. " + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                MoveGrid(-450, 250, grid_Main);
            }
            else
                InvalidText(text_ID);
            // Any new lookup hides the previous run's status, links and save button.
            label_Status.Text = "";
            listbox_Links.Visibility = System.Windows.Visibility.Hidden;
            btn_Save.Visibility = System.Windows.Visibility.Hidden;        
        }

        void LoadInfo()
        {
            label_Name.Text = node.SelectSingleNode("first_name").InnerText + " " + node.SelectSingleNode("last_name").InnerText;
            // int.Parse throws when uid or sex is missing, and the caller turns that into a
            // warning.
            id = int.Parse(node.SelectSingleNode("uid").InnerText);
            sex = int.Parse(node.SelectSingleNode("sex").InnerText);
            // Uses the 200-pixel photo when the response has one, and falls back to the 100-pixel
            // photo otherwise.
            image_Photo.Source = node.SelectNodes("photo_200").Count != 0 ?
            new System.Windows.Media.Imaging.BitmapImage(new Uri(node.SelectSingleNode("photo_200").InnerText)) :
            new System.Windows.Media.Imaging.BitmapImage(new Uri(node.SelectSingleNode("photo_100").InnerText));
            photo_url = image_Photo.Source.ToString();
            // The three fetches append to pages and reset their own counters. GetInfoString must
            // run after them because it reads those counters.
            pages.Clear();
            GetSubscriptions();
            GetFriends();
            GetGroups();
            label_Info.Text = GetInfoString();
            text_Hours.Focus();
        }

        string GetInfoString()
        {
            string info= "";        
            // The counter picks the word form, so 22 friends gives " человека" and 25 gives "
            // человек".
            info += "В друзьях " + friends.ToString() + GetNumEnding(friends, new string[] { " человек", " человека", " человек" }) + ", ";
            // A sex value of 1 selects the feminine verb, and every other value selects the
            // masculine one.
            info += sex == 1 ? "подписана " : "подписан ";
            info += "на " + subscr.ToString() + " ";
            info += GetNumEnding(subscr, new string[] { "страницу", "страницы", "страниц" });
            // The group clause is omitted when the user has no groups.
            if (groups != 0)
                info += " и состоит в " + groups.ToString() + GetNumEnding(groups, new string[] { " группе", " группах", " группах" });
            return info;
        }

        void GetSubscriptions()
        {
            subscr = 0;
            // Requests up to 200 subscriptions. Both group ids (stored with "-") and user ids are
            // counted into subscr.
            string url = "https://api.vk.com/method/users.getSubscriptions.xml?user_id=" + id.ToString() + "&extended=0&count=200";
            xml = GetXML(url);
            if (xml != null)
            {
                foreach (XmlNode item in xml.GetElementsByTagName("gid"))
                {
                    pages.Add("-" + item.InnerText);
                    subscr++;
                }
                foreach (XmlNode item in xml.GetElementsByTagName("uid"))
                {
                    pages.Add(item.InnerText);
                    subscr++;
                }
            }
        }

        void GetFriends()
        {
            friends = 0;
            // Sent without a token. When GetXML returns null, friends stays 0 and no ids are
            // added.
            string url = "https://api.vk.com/method/friends.get.xml?user_id=" + id.ToString();
            xml = GetXML(url);
            if (xml != null)
            {
                foreach (XmlNode item in xml.GetElementsByTagName("uid"))
                {
                    pages.Add(item.InnerText);
                    friends++;
                }
            }
        }

        void GetGroups()
        {
            groups = 0;
            // This request carries the token. A failure leaves groups at 0, which hides the group
            // clause.
            string url = "https://api.vk.com/method/groups.get.xml?user_id=" + id.ToString() + "&filter=groups&access_token=" + token;
            xml = GetXML(url);
            if (xml != null)
            {
                foreach (XmlNode item in xml.GetElementsByTagName("gid"))
                {
                    pages.Add("-" + item.InnerText);
                    groups++;
                }
            }
        }

        private void textbox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in a box acts like pressing the matching button, through a synthetic
            // left-click event. Other keys and other box names do nothing.
            if (e.Key == System.Windows.Input.Key.Enter)
                switch (((TextBox)sender).Name)
                {
                    case "text_ID": RoundShapeButton_PreviewMouseDown_1(sender, new System.Windows.Input.MouseButtonEventArgs(
                            System.Windows.Input.InputManager.Current.PrimaryMouseDevice, 0, System.Windows.Input.MouseButton.Left)); break;
                    case "text_Hours": btn_Start_PreviewMouseDown(sender, new System.Windows.Input.MouseButtonEventArgs(
                            System.Windows.Input.InputManager.Current.PrimaryMouseDevice, 0, System.Windows.Input.MouseButton.Left)); break;
                } 
        }

        private void text_NumsOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            int num;
            // Rejects any typed text that does not parse as an int. Digits pass, and letters or a
            // lone "-" are dropped.
            if (!int.TryParse(e.Text, out num))
                e.Handled = true;
        }

        private void text_NumsOnly_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            int num;
            if (!int.TryParse(text_Hours.Text, out num)) return;
            // For example, 5 yields "последние" and "часов", and 1 yields "последний" and "час".
            label_SetHours.Text = "За " + GetNumEnding(num, new string[] { "последний", "последние", "последние" }) +
                                  "         " + GetNumEnding(num, new string[] { "час", "часа", "часов" });
        }

        void btn_Start_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (working) return; //Enter в поле часов во время проверки
            working = true;
            if (!int.TryParse(text_Hours.Text, out hours))
                text_Hours.Text = "24";
            btn_Save.Visibility = System.Windows.Visibility.Hidden;
            listbox_Links.Visibility = System.Windows.Visibility.Visible;
            hours = int.Parse(text_Hours.Text);
            checker = new Thread(new ThreadStart(() => { GetLikedList(); }));
            checker.Start();
            taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
            btn_Start.Text = "Пауза";
            // The same button pauses and resumes from now on. GetLikedList switches the handler
            // back when the run finishes.
            btn_Start.PreviewMouseDown -= new System.Windows.Input.MouseButtonEventHandler(btn_Start_PreviewMouseDown);
            btn_Start.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(btn_StartPause);
        }

        void btn_StartPause(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The button text is the only record of whether the worker is paused.
            if (btn_Start.Text == "Пауза")
            {
                checker.Suspend();
                taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Paused;
                btn_Start.Text = "Продолжить";
            }
            else
            {
                taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                checker.Resume();
                btn_Start.Text = "Пауза";
            }
        }

        /// <summary>
        /// Загрузка спискка и вывод постов
        /// </summary>
        void GetLikedList()
        {
            // For each page, requests the wall in steps of offs * 23, so the third request uses
            // offset 46. A request is tried up to five times, 350 ms apart. An item reading "time
            // mismatch" ends the page.
            int percent = 0;
            this.Dispatcher.Invoke(new Action(() => { listbox_Links.Items.Clear(); }));
            for (int page = 0; page < pages.Count; page++)
            {
                bool end = false;
                int offs = 0;
                while (!end)
                {
                    int offset = offs * 23;
                    string url = "https://api.vk.com/method/execute.checkwall.xml?oid=" + pages[page] + "&uid=" + id.ToString() + "&offset=" + offset.ToString() + "&hr=" + hours.ToString() + "&access_token=" + token; 
                    int tries = 0;
                    while ((xml = GetXML(url)) == null && ++tries < 5) Thread.Sleep(350);
                    // After five failed attempts the rest of this wall is skipped.
                    if (xml == null) break; //Стена недоступна - переход к следующей странице
                    // Each other item's text is a link added as a clickable list entry.
                    foreach (XmlNode item in xml.GetElementsByTagName("item"))
                    {
                        if (item.InnerText != "time mismatch")
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                ListBoxItem boxitem = new ListBoxItem();
                                boxitem.Content = item.InnerText;
                                boxitem.Cursor = System.Windows.Input.Cursors.Hand;
                                listbox_Links.Items.Add(boxitem);
                            }));
                        else
                        {
                            end = true;
                            break;
                        }
                    }
                    // The percent shown while a page runs is the value reached after the previous
                    // page.
                    string statustext = "Проверяется " + (page + 1).ToString() + "-я страница из " + pages.Count.ToString() + "\nОбщий прогресс: " + percent.ToString() + "%";
                    this.Dispatcher.Invoke(new Action(() => { label_Status.Text = statustext; }));
                    offs++;
                }
                // Math.Round rounds halves to even: after page 1 of 8, 12.5 becomes 12, and after
                // page 3 of 8, 37.5 becomes 38.
                percent = (int)Math.Round(((page + 1) * 100.0 / pages.Count));
                this.Dispatcher.Invoke(new Action(() => { taskbar.ProgressValue = (double)percent / 100; }));
            }
            #region Final
            SystemSounds.Asterisk.Play(); //Сообщение о завершении проверки

            this.Dispatcher.Invoke(new Action(() => 
            {
                btn_Save.Visibility = System.Windows.Visibility.Visible;
                // With more than 16 links, the save button's right margin grows by the system
                // scrollbar width plus 1.
                btn_Save.Margin = new Thickness(0, 65, 15 + (listbox_Links.Items.Count > 16 ? System.Windows.Forms.SystemInformation.VerticalScrollBarWidth + 1 : 0), 0);
                // Cleared inside the Invoke so that the UI handlers see the end of the run on
                // their own thread.
                working = false;
                label_Status.Text = "Завершено! " + "Найдено: " + listbox_Links.Items.Count.ToString() + 
                    GetNumEnding(listbox_Links.Items.Count, new string[]{" пост", " поста", " постов"});
                taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
                btn_Start.Text = "Начать";
                // Restores the start handler that btn_Start_PreviewMouseDown swapped out.
                btn_Start.PreviewMouseDown -= new System.Windows.Input.MouseButtonEventHandler(btn_StartPause);
                btn_Start.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(btn_Start_PreviewMouseDown);
            }));
            #endregion
        }

        void GenerateReport(int id, string fullname, int hours, ItemCollection items)
        {
            saveForm save_dialog = new saveForm();
            save_dialog.Filter = "Веб-страница (*.htm)|*.htm";
            // The suggested name is the user's name followed by today's short date. Only .htm is
            // offered.
            save_dialog.FileName = fullname + " " + DateTime.Now.ToShortDateString();
            if (save_dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                StreamWriter file = new StreamWriter(save_dialog.FileName);
                file.WriteLine("<html>\n<head>");
                file.WriteLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\" />");
                file.WriteLine("<title>" + new FileInfo(save_dialog.FileName).Name + "</title>");
                file.WriteLine(@"<style type=""text/css"">");
                file.WriteLine(@"body { background-color: #F9F9F9; font-family:Calibri; font-size:18px}");
                file.WriteLine(@"p { font-family:Calibri; font-size:18px; font-weight:normal;}");
                file.WriteLine(@"h2 { font-family:Calibri; }");
                file.WriteLine(@"a { color:#fa500f;}");
                file.WriteLine(@".post { color:#000000;}");
                file.WriteLine(@".post:visited {color:#999; }");
                file.WriteLine("</style>");
                file.WriteLine(@"</head>");
                file.WriteLine("<body>");
                file.WriteLine("<p align=\"center\">Сгенерировано программой <a href=\"http://ixbero.example?p=prog\" target=\"_blank\">VK LikeChecker</a></p>");
                file.WriteLine("<div>");
                // The page header shows the photo from the last lookup, a profile link built from
                // the id, the check time, the hour window and the link count.
                file.WriteLine("<img src=\"" + photo_url + "\" width=\"200\" height=\"200\" style=\"float:left; padding-right:10;\"/>");
                file.WriteLine("<h2><a href=\"http://vk.com/id" + id.ToString() + "\" target=\"_blank\">" + fullname + "</a></h2>");
                file.WriteLine("Проверка выполнена: " + DateTime.Now.ToString() + "<br>");
                // The hours value picks the plural form, so 24 gives " последних часа".
                file.WriteLine("За время: " + hours.ToString() + GetNumEnding(hours, new string[] {" последний час", " последних часа", " последних часов"}) + "<br>");
                file.WriteLine("Найдено: " + items.Count.ToString());
                file.WriteLine("<div style=\"clear: both;\"></div>");
                file.WriteLine("</div> <br>");
                // Each listed link is written as a clickable line in list order, and the file is
                // then opened with its default program.
                foreach (ListBoxItem item in items)
                {
                    string link = item.Content.ToString();
                    file.WriteLine("<a class=\"post\" href=\"" + link + "\" target=\"_blank\">" + link + "</a><br>");
                }
                file.WriteLine("</body>\n</html>");
                file.Close();
                Process.Start(save_dialog.FileName);
            }
        }
    }
}
