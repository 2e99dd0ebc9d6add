/*
 * Holds a fixed in-memory list of trainee records and shows it to the view one page of ten at a
 * time, with a first-name search. The master list _users does not change after construction.
 * ApplyFilter rebuilds Users from it on every SearchText assignment, and LoadPage then slices
 * Users into PagedData for the current page. NextPageCommand and PreviousPageCommand move
 * CurrentPage within range and reload. Every path in this class that changes the visible rows ends
 * in LoadPage, which also raises notifications for the page number and page text.
 */
using Avalonia;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;

namespace Evbetro.Hub.ViewModels
{
    public class AccessControlViewModel : ReactiveObject
    {
        private const int PageSize = 10; // Fixed 10 entries per page
        /// <summary>
        /// Master list filled once in the constructor; filtering always reads from it, so clearing
        /// the search can bring back every record.
        /// </summary>
        private readonly ObservableCollection<User> _users;
        /// <summary>
        /// The filtered set that paging slices. ApplyFilter replaces the whole instance rather than
        /// editing it, and because this is an auto-property, that replacement raises no change
        /// notification of its own.
        /// </summary>
        public ObservableCollection<User> Users { get; set; }
        /// <summary>
        /// Assigned only in LoadPage, so every page change swaps in a new collection and notifies
        /// bindings once.
        /// </summary>
        private ObservableCollection<User> _pagedData;
        // Paged data for display
        public ObservableCollection<User> PagedData
        {
            get => _pagedData;
            set => this.RaiseAndSetIfChanged(ref _pagedData, value);
        }
        public ReactiveCommand<Unit, Unit> NextPageCommand { get; }
        public ReactiveCommand<Unit, Unit> PreviousPageCommand { get; }
        /// <summary>
        /// Page number counted from 1. Its setter is private, so only NextPage, PreviousPage and
        /// ApplyFilter move it, and each one then calls LoadPage.
        /// </summary>
        public int CurrentPage { get; private set; } = 1;
        /// <summary>
        /// Counts the filtered set, not the master list, so the page text follows the current
        /// search.
        /// </summary>
        public int TotalCount => Users.Count;
        public string CurrentPageText
        {
            get
            {
                // Example: "1 - 10 of 20"
                int start = (CurrentPage - 1) * PageSize + 1;
                // With 15 matches on page 2, start is 11 and end is Math.Min(20, 15) = 15, giving
                // "11 - 15 of 15". With no matches, start is 1 and end is 0, giving "1 - 0 of 0".
                int end = Math.Min(CurrentPage * PageSize, TotalCount);
                return $"{start} - {end} of {TotalCount}";
            }
        }
        /// <summary>
        /// Starts empty, which ApplyFilter treats as no filter.
        /// </summary>
        private string _searchText = string.Empty;

        public AccessControlViewModel()
        {
            _users = new ObservableCollection<User>
            {
               new User()
                {
                    FullName = new FullName{FirstName = "Jane ", LastName= "Roe"},
                    Branch = "Civil",
                    Batch = "2024-2028",
                    Semester = "Sem II",
                    UserName= "jr.trainee",
                    Pin= "114393",
                    Type =  "Trainee"
                },
                 new User() {
                     FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Civil",
                     Batch = "2023-2027",
                     Semester = "Sem III",
                     UserName = "ab.trainee",
                     Pin = "245524",
                     Type = "Trainee"
                 },
                 new User() {
                     FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Mechanical",
                     Batch = "2022-2028",
                     Semester = "Sem IV",
                     UserName = "cd.trainee",
                     Pin = "114353",
                      Type = "Trainee"
                },
                 new User() {
                    FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Medical",
                     Batch = "2024-2028",
                     Semester = "Sem I",
                     UserName = "ef.trainee",
                     Pin = "300233",
                     Type = "Trainee"
                },
                 new User() {
                     FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Civil",
                     Batch = "2024-2028",
                     Semester = "Sem II",
                     UserName = "gh.trainee",
                     Pin = "114343",
                     Type = "Trainee"
                 },
                 new User() {
                     FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Medical",
                     Batch = "2022-2028",
                     Semester = "Sem IV",
                     UserName = "ij.trainee",
                     Pin = "204434",
                     Type = "Trainee"
                },
                new User() {
                    FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Mechanical",
                     Batch = "2024-2028",
                     Semester = "Sem II",
                     UserName = "klm.trainee",
                     Pin = "114300",
                     Type = "Trainee"
                },
                 new User() {
                    FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Civil",
                     Batch = "2024-2028",
                     Semester = "Sem II",
                     UserName = "no.trainee",
                     Pin = "994393",
                     Type = "Trainee"
                },
                 new User() {
                    FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Civil",
                     Batch = "2024-2028",
                     Semester = "Sem II",
                     UserName = "pq.trainee",
                     Pin = "456790",
                     Type = "Trainee"
                },
                 new User() {
                     FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Civil",
                     Batch = "2024-2028",
                     Semester = "Sem II",
                     UserName = "rs.trainee",
                     Pin = "104393",
                     Type = "Trainee"
                 },
                 new User() {
                     FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Medical",
                     Batch = "2021-2026",
                     Semester = "Sem VI",
                     UserName = "tu.trainee",
                     Pin = "984393",
                     Type = "Trainee"
                 },
                 new User() {
                     FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "IT",
                     Batch = "2024-2028",
                     Semester = "Sem II",
                     UserName = "vw.trainee",
                     Pin = "156793",
                     Type = "Trainee"
                 },
                 new User() {
                     FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Civil",
                     Batch = "2024-2028",
                     Semester = "Sem II",
                     UserName = "xy.trainee",
                     Pin = "113423",
                     Type = "Trainee"
                    },
                 new User() {
                     FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Civil",
                     Batch = "2024-2028",
                     Semester = "Sem II",
                     UserName = "jr.trainee",
                     Pin = "673456",
                     Type = "Trainee"
                    },
                 new User() {
                     FullName = new FullName{ FirstName = "Alex",LastName = " Smith"},
                     Branch = "Civil",
                     Batch = "2024-2028",
                     Semester = "Sem II",
                     UserName = "zq.trainee",
                     Pin = "118934",
                     Type = "Trainee"
                 },
            };
            // Users starts as a copy holding every record, so the first page draws from all
            // entries before any search is made.
            Users = new ObservableCollection<User>(_users);
            // Fills PagedData before the view binds, so the first page is ready on display.
            LoadPage();
            NextPageCommand = ReactiveCommand.Create(NextPage);
            PreviousPageCommand = ReactiveCommand.Create(PreviousPage);
        }
        public string SearchText
        {
            get => _searchText;
            set
            {
                // ApplyFilter runs after every assignment, even when the value is unchanged, so
                // setting the same text again still resets to page 1.
                this.RaiseAndSetIfChanged(ref _searchText, value);
                ApplyFilter();
            }
        }

        private void LoadPage()
        {
            // Copies the current slice into a new collection. On page 2 this skips 10 and takes up
            // to 10, and a page past the end yields an empty collection.
            PagedData = new ObservableCollection<User>(Users.Skip((CurrentPage - 1) * PageSize).Take(PageSize));
            // CurrentPage has a plain private setter that raises nothing, so both properties are
            // raised here after each change.
            this.RaisePropertyChanged(nameof(CurrentPageText));
            this.RaisePropertyChanged(nameof(CurrentPage));
        }

        private void NextPage()
        {
            // Advances only while records remain beyond the current page. With 15 users, page 1
            // passes because 10 < 15, and page 2 stops because 20 is not below 15.
            if (CurrentPage * PageSize < Users.Count)
            {
                CurrentPage++;
                LoadPage();
            }
        }

        private void PreviousPage()
        {
            // Stops at page 1 so the skip count in LoadPage never goes negative.
            if (CurrentPage > 1)
            {
                CurrentPage--;
                LoadPage();
            }
        }

        private void ApplyFilter()
        {
            // Null, empty or whitespace-only text brings back all records. Otherwise it keeps
            // users whose first name contains the text while ignoring case, so "AL" and "al" match
            // the same users.
            Users = string.IsNullOrWhiteSpace(_searchText)
              ? new ObservableCollection<User>(_users)
              : new ObservableCollection<User>(_users.Where(m => m.FullName.FirstName.Contains(_searchText, StringComparison.OrdinalIgnoreCase)));

            // Returns to page 1 because the filtered set may have fewer pages than the page that
            // was showing.
            CurrentPage = 1;
            LoadPage();
        }
    }
}
