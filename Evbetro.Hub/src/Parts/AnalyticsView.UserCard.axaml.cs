/*
 * Builds one clickable user card that shows a round avatar with initials, the user's name and
 * email, and a status dot. Text and the dot colour come from bindings against whatever DataContext
 * the card inherits, so one builder serves any item. Theme colours are looked up once with
 * FindResource when the card is built, and ToBrush turns each result into a brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using System.Windows.Input;
using Evbetro.Hub.Models;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        private Control BuildUserCard()
        {
            // Each resource lookup runs only at build time. If a lookup gives something ToBrush
            // cannot use, the property gets null and stays unset.
            var card = new Border
            {
                Padding = new Thickness(10, 10, 10, 10),
                Margin = new Thickness(0, 2, 0, 2),
                Background = ToBrush(this.FindResource("PopupBackgroundColor")),
                CornerRadius = new CornerRadius(6, 6, 6, 6),
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            // The 40px fixed column holds the 32px avatar, the star column fills the remaining
            // width with the details, and the auto column sizes to the status dot.
            var layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40, GridUnitType.Pixel) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto) });
            card.Child = layout;

            var avatar = new Ellipse
            {
                Width = 32,
                Height = 32,
                Fill = ToBrush(this.FindResource("AccentColor"))
            };
            Grid.SetColumn(avatar, 0);
            layout.Children.Add(avatar);

            // The initials share column 0 with the ellipse and are added after it, so they draw on
            // top of it, centred on the circle.
            var initials = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                Foreground = Brushes.White
            };
            // The binding has no explicit source, so it reads UserInitials from the inherited
            // DataContext.
            initials.Bind(TextBlock.TextProperty, new Binding("UserInitials"));
            Grid.SetColumn(initials, 0);
            layout.Children.Add(initials);

            var details = new StackPanel
            {
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(details, 1);
            layout.Children.Add(details);

            var fullName = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12
            };
            fullName.Bind(TextBlock.TextProperty, new Binding("UserFullName"));
            details.Children.Add(fullName);

            var email = new TextBlock
            {
                FontSize = 10,
                Foreground = ToBrush(this.FindResource("SecondaryTextColor"))
            };
            email.Bind(TextBlock.TextProperty, new Binding("UserEmail"));
            details.Children.Add(email);

            var statusPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusPanel, 2);
            layout.Children.Add(statusPanel);

            var statusDot = new Ellipse
            {
                Width = 8,
                Height = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 2, 0, 0)
            };
            // The dot has no fixed fill, so its colour comes only from the bound StatusColor
            // value.
            statusDot.Bind(Shape.FillProperty, new Binding("StatusColor"));
            statusPanel.Children.Add(statusDot);

            return card;
        }

        /// <summary>
        /// A brush is returned as it is, and a Color is wrapped in a new SolidColorBrush. For
        /// example, an accent Color resource becomes a solid brush of that colour. Anything else,
        /// null included, gives null.
        /// </summary>
        private static IBrush? ToBrush(object? value)
        {
            return value switch
            {
                IBrush brush => brush,
                Color color => new SolidColorBrush(color),
                _ => null
            };
        }
    }
}
