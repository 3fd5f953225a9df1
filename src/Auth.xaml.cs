using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace LikeChecker
{
    /// <summary>
    /// Логика взаимодействия для Auth.xaml
    /// </summary>
    public partial class Auth : Window
    {
        public string token; //Полученный токен
        public bool no_auth = true; //Был ли произведен выход без авторизации. В случае успешной авторизации выставляется false

        public Auth() //При инициализации элемента управления
        {
            //Инициализация компонентов
            InitializeComponent();

            //Путь к интерфейсу авторизации ВКонтакте
            browser.Navigate("https://oauth.vk.com/authorize?client_id=YOUR_CLIENT_ID&scope=offline,wall&redirect_uri=https://oauth.vk.com/blank.html&display=mobile&v=5.2&response_type=token");
        }

        private void Hyperlink_Click_1(object sender, RoutedEventArgs e) //При нажатии на ссылку "назад" в браузере
        {
            //Закрытие окна авторизации
            Close();
        }

        private void browser_Navigated(object sender, NavigationEventArgs e) //При успешной загрузке интерфейса ВКонтакте
        {
            // Any failure while reading the address is swallowed, so the window simply stays open.
            try
            {
                // Only the redirect page carries the result, so earlier login pages are ignored.
                // The token is taken as the text between the first '=' and the next '&' of the
                // redirect address.
                if (browser.Source.ToString().StartsWith("https://oauth.vk.com/blank.html")) if (!browser.Source.ToString().Contains("error="))
                        {
                            //Взятие токена
                            token = browser.Source.ToString().Split('=')[1].Split('&')[0];
                            // Must be cleared before Close, because the closing handler replaces
                            // the token with "0" while this flag is still true.
                            no_auth = false;
                            Close();
                        }
                        else if (browser.Source.ToString().Contains("user_denied"))
                        {
                            Close();
                        }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs for every way the window closes, including the back link and the title bar button.
        /// </summary>
        private void Window_Closing_1(object sender, System.ComponentModel.CancelEventArgs e) //При закрытии окна
        {
            // Callers can test for "0" to tell that no sign-in took place.
            if (no_auth) //Если выход из окна был произведен без авторизации
            {
                //Токен для второго этапа проверки - 0
                token = "0";
            }
        }
    }
}
