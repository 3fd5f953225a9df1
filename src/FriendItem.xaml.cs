/*
 * Shows one friend as a list item: the three-argument constructor loads the photo from an absolute
 * URI string, sets the displayed name, and writes the ID to both its label and `id`.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

namespace LikeChecker
{
    public partial class FriendItem : UserControl //Элемент списка друзей
    {
        public string id;

        public FriendItem()
        {
        }

        public FriendItem(string photo, string name, string uid)
        {
            //Инициализация элементов
            InitializeComponent();

            //Фотография - фотография друга, имя с фамилией, ID
            image_Photo.Source = new BitmapImage(new Uri(photo));
            label_Name.Text = name;
            id = label_ID.Text = uid;
        }
    }
}
