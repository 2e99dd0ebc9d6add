/*
 * Builds the user-profile detail pane of the analytics view in code instead of markup.
 * ShowUserProfile finds the named content panel, hides the "no user" placeholder, clears the old
 * content and passes the panel to CreateUserProfileUI. That method appends, in order, a header
 * with an initials avatar and identity lines, a row of three stat cards, a build timestamp, and up
 * to three capped lists of package, module and session cards. The card builders return detached
 * Border elements and the caller places them. Each successful call rebuilds the whole pane from
 * the UserAnalyticsData passed in, and nothing is kept between calls.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Linq;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Evbetro.Hub.ViewModels;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Parts
{
    public partial class AnalyticsView : UserControl
    {
        /// <summary>
        /// Replaces whatever the detail panel shows with the given user's profile.
        /// CreateUserProfileUI catches its own exceptions, so the catch here only sees failures in
        /// the lookups, the clear or the invalidation calls. In that case the panel is reduced to
        /// one red error line, using the view model's localized text when a view model is set.
        /// </summary>
        private void ShowUserProfile(UserAnalyticsData user)
        {
            try
            {
                var contentPanel = this.FindControl<StackPanel>("UserDetailsContent");
                var noUserText = this.FindControl<TextBlock>("NoUserSelectedText");

                // If the panel is missing from the template or no user is given, the method
                // returns with the previous content and placeholder visibility left unchanged.
                if (contentPanel == null || user == null)
                    return;

                if (noUserText != null)
                    noUserText.IsVisible = false;

                // Clearing first is required because CreateUserProfileUI only appends; without it,
                // each new selection would stack another profile under the old one.
                contentPanel.Children.Clear();
                CreateUserProfileUI(contentPanel, user);
                
                // Force layout refresh
                contentPanel.InvalidateVisual();
                // These calls run after the rebuild so that layout and rendering pick up the new
                // child set.
                contentPanel.InvalidateMeasure();
            }
            catch (Exception)
            {
                // Show fallback
                var contentPanel = this.FindControl<StackPanel>("UserDetailsContent");
                // The try block's variable is out of scope here, so the panel is looked up again;
                // if it still cannot be found, no fallback is shown.
                if (contentPanel != null)
                {
                    contentPanel.Children.Clear();
                    contentPanel.Children.Add(new TextBlock
                    {
                        Text = _viewModel?.ErrorLoadingUserProfileText ?? "Error loading user profile. Please try selecting another user.",
                        Foreground = new SolidColorBrush(Colors.Red),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 50, 0, 0)
                    });
                }
            }
        }

        /// <summary>
        /// Appends the profile sections to the container in a fixed top-to-bottom order. Any
        /// exception is swallowed, so a failure partway through leaves only the elements added
        /// before the throw. A failure before the header grid is added leaves the container empty.
        /// </summary>
        private void CreateUserProfileUI(StackPanel container, UserAnalyticsData user)
        {
            try
            {
                // The Auto column sizes to the 60-pixel avatar, and the Star column gives the
                // details panel the remaining width.
                var profileGrid = new Grid();
                profileGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                profileGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

                // Initials avatar
                var avatar = new Ellipse
                {
                    Width = 60,
                    Height = 60,
                    Fill = new SolidColorBrush(Color.FromRgb(0, 150, 255))
                };

                var initialsText = new TextBlock
                {
                    Text = user.UserInitials,
                    FontSize = 24,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The ellipse and the initials share column 0 and overlap. The text is added
                // second so it draws on top, and its centre alignment places it in the middle of
                // the circle.
                Grid.SetColumn(avatar, 0);
                profileGrid.Children.Add(avatar);
                Grid.SetColumn(initialsText, 0);
                profileGrid.Children.Add(initialsText);

                // User Details Panel
                var detailsPanel = new StackPanel
                {
                    Margin = new Thickness(20, 0, 0, 0)
                };

                detailsPanel.Children.Add(new TextBlock
                {
                    Text = user.UserFullName,
                    FontSize = 18,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Colors.White)
                });

                detailsPanel.Children.Add(new TextBlock
                {
                    Text = user.UserEmail,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                    Margin = new Thickness(0, 2, 0, 0)
                });

                detailsPanel.Children.Add(new TextBlock
                {
                    Text = $"Last Activity: {user.LastActivityText}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)),
                    Margin = new Thickness(0, 2, 0, 0)
                });

                // Substring(0, 8) needs at least eight characters in the ID's string form. A
                // shorter string throws, and because the header grid is only added below, that
                // case leaves the container empty.
                detailsPanel.Children.Add(new TextBlock
                {
                    Text = $"ID: {user.UserID.ToString().Substring(0, 8)}...",
                    FontSize = 8,
                    Foreground = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)),
                    Margin = new Thickness(0, 2, 0, 0)
                });

                Grid.SetColumn(detailsPanel, 1);
                profileGrid.Children.Add(detailsPanel);

                // The header is added before the stats grid, so it appears first in the vertical
                // StackPanel.
                container.Children.Add(profileGrid);

                // Statistics Cards - Create a grid with stat cards
                var statsGrid = new Grid
                {
                    Margin = new Thickness(0, 20, 0, 0)
                };

                // There are five columns: three equal Star columns for the cards and two fixed
                // 5-pixel gaps. This is why the cards use columns 0, 2 and 4.
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(5))); // Gap
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(5))); // Gap
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

                var totalSessionsCard = CreateStatCard("Total Sessions", user.TotalSessions.ToString(), "sessions completed");
                Grid.SetColumn(totalSessionsCard, 0);
                statsGrid.Children.Add(totalSessionsCard);

                // The average is passed as text such as "75.0sec". CreateStatCard sees "Duration"
                // in the title, strips "sec", parses 75.0 back and replaces the text with
                // FormatDuration's output. Both the F1 formatting and the parse use the current
                // culture, so the round trip stays consistent.
                var avgDurationCard = CreateStatCard("Avg Duration", $"{user.AverageSessionDuration:F1}sec", "per session");
                Grid.SetColumn(avgDurationCard, 2);
                statsGrid.Children.Add(avgDurationCard);

                // F0 rounds to a whole number, so a rate of 66.7 is shown as "67%".
                var progressCard = CreateStatCard("Progress", $"{user.OverallCompletionRate:F0}%", "modules completed");
                Grid.SetColumn(progressCard, 4);
                statsGrid.Children.Add(progressCard);

                // The timestamp line added next uses local time at the moment of building, so it
                // changes on every reselection even for the same user.
                container.Children.Add(statsGrid);

                // Refresh indicator
                container.Children.Add(new TextBlock
                {
                    Text = $"Profile updated: {DateTime.Now:HH:mm:ss}",
                    FontSize = 8,
                    Foreground = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 5, 0, 10)
                });

                // Package Progress Section (if available)
                if (user.PackageProgress.Any())
                {
                    // Each list section, with its heading and scroll viewer, is added only when
                    // its collection has items. A user with no progress or sessions therefore
                    // shows just the header, the stats and the timestamp.
                    container.Children.Add(new TextBlock
                    {
                        Text = "Package Progress",
                        FontSize = 16,
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 25, 0, 10),
                        Foreground = new SolidColorBrush(Colors.White)
                    });

                    // A fixed height keeps long lists from pushing later sections down. With
                    // horizontal scrolling disabled, cards are constrained to the pane's width.
                    var packageScrollViewer = new ScrollViewer
                    {
                        Height = 150,
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
                    };

                    var packageStackPanel = new StackPanel();

                    // Only the first ten packages in the collection's order are shown; the rest
                    // are not reachable even by scrolling.
                    foreach (var package in user.PackageProgress.Take(10))
                    {
                        var packageCard = CreatePackageProgressCard(package);
                        packageStackPanel.Children.Add(packageCard);
                    }

                    packageScrollViewer.Content = packageStackPanel;
                    container.Children.Add(packageScrollViewer);
                }

                // Module Progress Section (if available)
                if (user.ModuleProgress.Any())
                {
                    container.Children.Add(new TextBlock
                    {
                        Text = "Module Progress",
                        FontSize = 16,
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 25, 0, 10),
                        Foreground = new SolidColorBrush(Colors.White)
                    });

                    var moduleScrollViewer = new ScrollViewer
                    {
                        Height = 150,
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
                    };

                    var moduleStackPanel = new StackPanel();

                    // The same ten-item cap applies here, taken in the order the module list
                    // provides.
                    foreach (var module in user.ModuleProgress.Take(10))
                    {
                        var moduleCard = CreateModuleProgressCard(module);
                        moduleStackPanel.Children.Add(moduleCard);
                    }

                    moduleScrollViewer.Content = moduleStackPanel;
                    container.Children.Add(moduleScrollViewer);
                }

                // Session History Section (if available)
                if (user.SessionHistory.Any())
                {
                    container.Children.Add(new TextBlock
                    {
                        Text = "Recent Sessions",
                        FontSize = 16,
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 25, 0, 10),
                        Foreground = new SolidColorBrush(Colors.White)
                    });

                    // The session list is given 200 pixels, taller than the 150 used by the
                    // package and module lists.
                    var sessionScrollViewer = new ScrollViewer
                    {
                        Height = 200,
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
                    };

                    var sessionStackPanel = new StackPanel();

                    // Only the first ten sessions in the collection's order are rendered, through
                    // CreateSessionHistoryCard.
                    foreach (var session in user.SessionHistory.Take(10))
                    {
                        var sessionCard = CreateSessionHistoryCard(session);
                        sessionStackPanel.Children.Add(sessionCard);
                    }

                    sessionScrollViewer.Content = sessionStackPanel;
                    container.Children.Add(sessionScrollViewer);
                }
            }
            catch (Exception)
            {
                // Errors while building the profile are ignored
            }
        }

        /// <summary>
        /// Builds one package row: a Star column on the left with the title and a counts line, and
        /// an Auto column on the right with the percentage and status, right-aligned.
        /// </summary>
        private Border CreatePackageProgressCard(UserPackageProgress package)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 2)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var leftPanel = new StackPanel();
            leftPanel.Children.Add(new TextBlock
            {
                Text = package.PackageTitle,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Colors.White)
            });

            // With 3 of 5 practicals done and a 12.4-second average, this renders "3/5 practicals
            // • 12.4sec avg".
            leftPanel.Children.Add(new TextBlock
            {
                Text = $"{package.CompletedPracticals}/{package.TotalPracticals} practicals • {package.AverageDuration:F1}sec avg",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)),
                Margin = new Thickness(0, 2, 0, 0)
            });

            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            var rightPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // The colour test compares the unrounded value with exactly 100. A value of 99.6
            // therefore prints as "100%" but stays orange, and only an exact 100 turns light
            // green.
            rightPanel.Children.Add(new TextBlock
            {
                Text = $"{package.CompletionPercentage:F0}%",
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(package.CompletionPercentage == 100 ? Colors.LightGreen : Colors.Orange),
                TextAlignment = TextAlignment.Right
            });

            rightPanel.Children.Add(new TextBlock
            {
                Text = package.Status,
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255)),
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 2, 0, 0)
            });

            Grid.SetColumn(rightPanel, 1);
            grid.Children.Add(rightPanel);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Duration reformatting depends on a case-sensitive "Duration" in the title and on the
        /// value parsing as a number once "sec" is removed. If parsing fails, the original text is
        /// shown unchanged. The other two cards always pass straight through.
        /// </summary>
        private Border CreateStatCard(string title, string value, string subtitle)
        {
            // Format duration values if this is a duration card
            if (title.Contains("Duration") && double.TryParse(value.Replace("sec", "").Trim(), out double durationInSeconds))
            {
                value = AnalyticsViewModel.FormatDuration(durationInSeconds);
            }
            
            // The card background is a semi-transparent white overlay (alpha 40 of 255), so the
            // pane's own colour shows through.
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 5)
            };

            var panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                Margin = new Thickness(0, 0, 0, 5)
            });

            panel.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Colors.White),
                Margin = new Thickness(0, 0, 0, 2)
            });

            panel.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255))
            });

            card.Child = panel;
            return card;
        }

        /// <summary>
        /// Builds a module row with the same layout, colours and percentage rule as the package
        /// row, reading from UserModuleProgress. A module at exactly 100 shows light green, and
        /// anything else, including values that round to "100%", shows orange.
        /// </summary>
        private Border CreateModuleProgressCard(UserModuleProgress module)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 2)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var leftPanel = new StackPanel();
            leftPanel.Children.Add(new TextBlock
            {
                Text = module.ModuleTitle,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Colors.White)
            });

            // The counts line follows the package format, e.g. "2/4 practicals • 30.0sec avg". The
            // average here keeps raw seconds and is not passed through FormatDuration.
            leftPanel.Children.Add(new TextBlock
            {
                Text = $"{module.CompletedPracticals}/{module.TotalPracticals} practicals • {module.AverageDuration:F1}sec avg",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)),
                Margin = new Thickness(0, 2, 0, 0)
            });

            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            var rightPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right
            };

            rightPanel.Children.Add(new TextBlock
            {
                Text = $"{module.CompletionPercentage:F0}%",
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(module.CompletionPercentage == 100 ? Colors.LightGreen : Colors.Orange),
                TextAlignment = TextAlignment.Right
            });

            rightPanel.Children.Add(new TextBlock
            {
                Text = module.Status,
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255)),
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 2, 0, 0)
            });

            Grid.SetColumn(rightPanel, 1);
            grid.Children.Add(rightPanel);

            card.Child = grid;
            return card;
        }
    }
}
