using System;
using System.Linq;

namespace BackupAndRestoration.Helpers.RandomFiles
{
    public static class RandomExtension
    {
        private static readonly string[][] Synonyms =
        {
            new[] { "Finance", "Accounts", "Budget", "Ledger", "Expenses" },
            new[] { "Reports", "Summaries", "Reviews", "Analysis", "Statements" },
            new[] { "Projects", "Plans", "Proposals", "Drafts", "Work" },
            new[] { "Photos", "Pictures", "Images", "Snapshots", "Album" },
            new[] { "Personal", "Private", "Family", "Home", "Household" },
            new[] { "Contracts", "Agreements", "Legal", "Deals", "Terms" },
            new[] { "Invoices", "Bills", "Receipts", "Payments", "Orders" },
            new[] { "Archive", "Backup", "Old", "Records", "History" },
            new[] { "Music", "Songs", "Tracks", "Audio", "Recordings" },
            new[] { "Taxes", "Returns", "Payroll", "Salary", "Pension" },
        };

        private static readonly string[] Fillers =
        {
            "the", "for", "and", "of", "with", "to", "in", "on", "our", "new", "client", "meeting", "quarter",
            "total", "notes", "draft", "final", "review", "team", "update", "cost", "plan", "next", "year",
        };

        /// <summary>
        /// Words for the text of decoy files.
        /// </summary>
        public static readonly string[] Words = Synonyms.SelectMany(group => group).Select(word => word.ToLowerInvariant()).Concat(Fillers).ToArray();

        /// <summary>
        /// Another word of the same meaning as word (any listed word when it has none), sometimes
        /// followed by a year: "Ledger", "Budget 2019".
        /// </summary>
        public static string RandomSynonymWords(this Random random, string word)
        {
            string[] group = Synonyms.FirstOrDefault(g => g.Contains(word, StringComparer.OrdinalIgnoreCase)) ?? Synonyms[random.Next(Synonyms.Length)];
            string[] others = group.Where(w => !w.Equals(word, StringComparison.OrdinalIgnoreCase)).ToArray();
            string synonym = others[random.Next(others.Length)];
            return random.Next(2) == 0 ? synonym : synonym + " " + random.Next(2012, DateTime.Now.Year + 1);
        }
    }
}
