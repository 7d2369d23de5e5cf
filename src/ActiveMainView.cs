namespace ZennoRa
{
    public static class ActiveMainView
    {
        /// <summary>
        /// Writing this field directly skips the LastActive bookkeeping done in ActivePage.
        /// </summary>
        public static int activePage;
        public const int OpenPageTab1 = 0, OpenPageTab2 = 1, CreatePage = 2, HistorySentPageTab1 = 3,
                          HistorySentPageTab2 = 4, HistoryApprovedPageTab1 = 5, HistoryApprovedPageTab2 = 6;

        /// <summary>
        /// Remembers the last tab of each page family; CreatePage and out-of-range values change
        /// only activePage.
        /// </summary>
        public static int ActivePage
        {
            get { return activePage;  }
            set
            {
                activePage = value;
                if (value == OpenPageTab1 || value == OpenPageTab2)
                    LastActiveOpenPage = value;
                else    if (value >= HistorySentPageTab1 && value <= HistoryApprovedPageTab2)
                    LastActiveHistoryPage = value;    
            }
        }

        public static int LastActiveHistoryPage { get; set; }

        public static int LastActiveOpenPage { get; set; }

        public static int ActiveButtonAction { get; set; }

        /// <summary>
        /// ActiveButtonAction values: 0 the documents, 1 the settlements.
        /// </summary>
        public static class ActiveButton
        {
            public const int Documents = 0;
            public const int Settlements = 1;
        }

        /// <summary>
        /// Lists to pick an existing document from (ExpensesFolder group numbers): 0 the drafts,
        /// 15 the settlements and the loose documents of the reminder list, 9 the settlements only.
        /// </summary>
        public const int Draft = 0, TeamSubmitted = 9, TeamExpenses = 15;
    }
}
