/*
 * Holds a fixed in-memory list of users and shows it ten at a time, with a first-name search. The
 * master list `_users` is never replaced. `Users` is the current filtered copy of it, and
 * `PagedData` is the slice of `Users` for `CurrentPage`. Setting `SearchText` rebuilds `Users`,
 * resets to page 1 and reloads the slice. The next and previous commands move `CurrentPage` within
 * range and then reload. Every change to the shown data passes through `LoadPage`, which also
 * raises the notifications for the page number and the range text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using Evbetro.HubSynchronization.LiteDbModel;
using ReactiveUI;

namespace Evbetro.Hub.ViewModels
{

    public class SystemUserManagementViewModel : ReactiveObject
    {
        /// <summary>
        /// Used both for the Skip/Take slice and for the numbers in `CurrentPageText`, so changing
        /// it changes both together.
        /// </summary>
        const int PageSize = 10;
        /// <summary>
        /// Source for every filter pass; filters always start from this full list, never from the
        /// previous filtered result.
        /// </summary>
        readonly ObservableCollection<User> _users;
        /// <summary>
        /// One-based page number; the private setter raises nothing itself, so `LoadPage` raises
        /// the change for it.
        /// </summary>
        public int CurrentPage { get; private set; } = 1;
        private string _searchText = string.Empty;
        private ObservableCollection<User> _pagedData;
        public SystemUserManagementViewModel()
        {
            _users = new ObservableCollection<User>
            {
                new User(){FullName = new FullName{FirstName="Jane ",LastName="Sample"},Branch="Civil",Batch="2024-2028",Semester="Sem II",UserName="u01.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Civil",Batch="2023-2027",Semester="Sem III",UserName="u02.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Mechanical",Batch="2022-2028",Semester="Sem IV",UserName="u03.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Medical",Batch="2024-2028",Semester="Sem I",UserName="u04.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Civil",Batch="2024-2028",Semester="Sem II",UserName="u05.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Medical",Batch="2022-2028",Semester="Sem IV",UserName="u06.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Mechanical",Batch="2024-2028",Semester="Sem II",UserName="u07.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Civil",Batch="2024-2028",Semester="Sem II",UserName="u08.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Civil",Batch="2024-2028",Semester="Sem II",UserName="u09.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Civil",Batch="2024-2028",Semester="Sem II",UserName="u10.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Medical",Batch="2021-2026",Semester="Sem VI",UserName="u11.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="IT",Batch="2024-2028",Semester="Sem II",UserName="u12.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Civil",Batch="2024-2028",Semester="Sem II",UserName="u13.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Civil",Batch="2024-2028",Semester="Sem II",UserName="u01.trainee",Pin="000000",Type="Trainee"},
                new User(){FullName = new FullName{FirstName="Alex",LastName = " Example"},Branch="Civil",Batch="2024-2028",Semester="Sem II",UserName="u14.trainee",Pin="000000",Type="Trainee"}
            };

            // Starts as a copy of the whole list, so before any search all entries are paged.
            Users = new ObservableCollection<User>(_users);
            // Must run before the view reads `PagedData`, which stays null until the first load.
            LoadPage();
            NextPageCommand = ReactiveCommand.Create(NextPage);
            PreviousPageCommand = ReactiveCommand.Create(PreviousPage);

        }
        /// <summary>
        /// `ApplyFilter` runs on every assignment, even when the value is unchanged and
        /// `RaiseAndSetIfChanged` raises nothing.
        /// </summary>
        public string SearchText { get => _searchText; set { this.RaiseAndSetIfChanged(ref _searchText, value); ApplyFilter(); } }
        /// <summary>
        /// Replaced as a whole by `ApplyFilter` instead of being edited in place; its setter raises
        /// no change notification.
        /// </summary>
        public ObservableCollection<User> Users { get; set; }
        public ObservableCollection<User> PagedData { get => _pagedData; set => this.RaiseAndSetIfChanged(ref _pagedData, value); }
        public ReactiveCommand<Unit, Unit> NextPageCommand { get; }
        public ReactiveCommand<Unit, Unit> PreviousPageCommand { get; }

        /// <summary>
        /// Counts the filtered list, not the master list, so paging and the range text follow the
        /// current search.
        /// </summary>
        public int TotalCount => Users.Count;
        public string CurrentPageText
        {
            get
            {
                // With 15 users on page 2 this gives (2-1)*10+1 = 11 and min(20, 15) = 15, so the
                // text is "11 - 15 of 15".
                return $"{(CurrentPage - 1) * PageSize + 1} - {Math.Min(CurrentPage * PageSize, TotalCount)} of {TotalCount}";
            }
        }
        void LoadPage()
        {
            // A new collection is built on each call, so the `PagedData` setter sees a different
            // reference and notifies the view.
            PagedData = new ObservableCollection<User>(Users.Skip((CurrentPage - 1) * PageSize).Take(PageSize));
            // `CurrentPageText` is computed and `CurrentPage` has a plain setter, so their changes
            // must be announced here by hand.
            this.RaisePropertyChanged(nameof(CurrentPageText));
            this.RaisePropertyChanged(nameof(CurrentPage));
        }

        private void NextPage()
        {
            // Advances only if items lie past the current page: with 15 users, page 1 gives 10 <
            // 15 and moves to page 2; page 2 gives 20 < 15, so it stays.
            if (CurrentPage * PageSize < Users.Count) { CurrentPage++; LoadPage(); }
        }
        private void PreviousPage()
        {
            // Stops at page 1, so the Skip offset never goes negative.
            if (CurrentPage > 1) { CurrentPage--; LoadPage(); }
        }
        void ApplyFilter()
        {
            // Empty or whitespace-only text restores all users; otherwise it keeps users whose
            // first name contains the text, ignoring case.
            Users = string.IsNullOrWhiteSpace(_searchText) ?
                new ObservableCollection<User>(this._users) : new ObservableCollection<User>(this._users.Where(m => m.FullName.FirstName.Contains(_searchText, StringComparison.OrdinalIgnoreCase)));
            // Resets to the first page because the old page number may lie beyond the new, shorter
            // list.
            CurrentPage = 1;
            LoadPage();
        }
    }
}
