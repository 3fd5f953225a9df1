/*
 * Draws a button whose shape `bg` fades between colors as the mouse moves over it and presses it.
 * The colors, corner radius, text and picture are dependency properties, so XAML can set or bind
 * them; their defaults are gray, light gray, gray, 4 and "Button". Each mouse handler calls
 * Animate with a target color and a duration. Entering and leaving take 250 ms, while pressing and
 * releasing take 50 ms.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media;

namespace LikeChecker
{
    /// <summary>
    /// Логика взаимодействия для RoundShapeButton.xaml
    /// </summary>
    public partial class RoundShapeButton : UserControl
    {
        public static DependencyProperty DefaultColorProperty = //Обычный цвет
            DependencyProperty.Register("DefaultColor", typeof(Brush), typeof(RoundShapeButton)
            , new PropertyMetadata(new SolidColorBrush(Colors.Gray)));

        public static DependencyProperty HoverColorProperty = //При наведении
            DependencyProperty.Register("HoverColor", typeof(Brush), typeof(RoundShapeButton)
            , new PropertyMetadata(new SolidColorBrush(Colors.LightGray)));

        public static DependencyProperty PressColorProperty = //При нажатии
            DependencyProperty.Register("PressColor", typeof(Brush), typeof(RoundShapeButton)
            , new PropertyMetadata(new SolidColorBrush(Colors.Gray)));

        public static DependencyProperty RoundRadiusProperty = //Закругление
            DependencyProperty.Register("RoundRadius", typeof(int), typeof(RoundShapeButton)
            , new PropertyMetadata(4));

        public static DependencyProperty TextProperty = //Текст
            DependencyProperty.Register("Text", typeof(string), typeof(RoundShapeButton)
            , new PropertyMetadata("Button"));

        public static DependencyProperty PictureProperty = //Картинка
            DependencyProperty.Register("Picture", typeof(string), typeof(RoundShapeButton)
            , new PropertyMetadata(null));

        public string Picture //Задавание переменных
        {
            set { SetValue(PictureProperty, value); }
            get { return (string)GetValue(PictureProperty); }
        }

        public int RoundRadius
        {
            set { SetValue(RoundRadiusProperty, value); }
            get { return (int)GetValue(RoundRadiusProperty); }
        }

        public string Text
        {
            set { SetValue(TextProperty, value); }
            get { return (string)GetValue(TextProperty); }
        }

        public Brush DefaultColor
        {
            set { SetValue(DefaultColorProperty, value); }
            get { return (Brush)GetValue(DefaultColorProperty); }
        }

        public Brush HoverColor
        {
            set { SetValue(HoverColorProperty, value); }
            get { return (Brush)GetValue(HoverColorProperty); }
        }

        public Brush PressColor
        {
            set { SetValue(PressColorProperty, value); }
            get { return (Brush)GetValue(PressColorProperty); }
        }

        public RoundShapeButton() //При инициализации компонента
        {
            //Инициалазация компонента
            InitializeComponent();
        }

        /// <summary>
        /// Copies the color `bg` shows right now into a new brush, puts that brush on `bg` and
        /// animates its Color. Each fade therefore starts from the current color, even mid-way
        /// through an earlier fade, and the brushes held by the color properties are never
        /// animated. The cast needs `bg.Fill` to be a SolidColorBrush.
        /// </summary>
        private void Animate(Color to, Duration time) //Анимация
        {
            var colorBrush = new SolidColorBrush(((SolidColorBrush)bg.Fill).Color);

            var colorAnim = new ColorAnimation(to, time);
            // With both ratios at 0.2, the first and last fifth of the time ease in and out: for
            // 250 ms, that is 50 ms at each end, with steady speed in the 150 ms between.
            colorAnim.AccelerationRatio = .2;
            colorAnim.DecelerationRatio = .2;

            bg.Fill = colorBrush;
            colorBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnim);
        }

        private void Grid_MouseEnter_1(object sender, MouseEventArgs e) //При наведении курсора
        {
            // The color properties are typed Brush, but every handler casts them to
            // SolidColorBrush, so setting a gradient or image brush throws InvalidCastException
            // here.
            Animate(((SolidColorBrush)HoverColor).Color, new Duration(new TimeSpan(0, 0, 0, 0, 250)));
        }

        private void Grid_MouseLeave_1(object sender, MouseEventArgs e) //При убирании курсора
        {
            Animate(((SolidColorBrush)DefaultColor).Color, new Duration(new TimeSpan(0, 0, 0, 0, 250)));
        }

        private void Grid_PreviewMouseDown_1(object sender, MouseButtonEventArgs e) //При нажатии
        {
            Animate(((SolidColorBrush)PressColor).Color, new Duration(new TimeSpan(0, 0, 0, 0, 50)));
        }

        private void Grid_PreviewMouseUp_1(object sender, MouseButtonEventArgs e) //При отжатии
        {
            // On release the cursor is still over the control, so the button goes back to the
            // hover color rather than the default. MouseLeave later fades it to DefaultColor.
            Animate(((SolidColorBrush)HoverColor).Color, new Duration(new TimeSpan(0, 0, 0, 0, 50)));
        }
    }
}
