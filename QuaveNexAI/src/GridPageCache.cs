using System;
using System.Collections.Generic;
using QuaveNex.Models;

namespace QuaveNex
{
    // Caches a page of grid rows and refreshes it when the grid requests rows outside that page.
    public class GridPageCache
    {
        private const int PageSize = 300;
        private readonly Func<int, int, List<FileEventRecord>> _fetchPage;
        private List<FileEventRecord> _page;
        private int _pageStartIndex = -1;

        // Stores the callback used to load row pages.
        public GridPageCache(Func<int, int, List<FileEventRecord>> fetchPage)
        {
            _fetchPage = fetchPage;
        }

        // Returns the row for the requested index or null if unavailable.
        public FileEventRecord GetRow(int rowIndex)
        {
            if (rowIndex < 0) return null;

            if (_page == null || rowIndex < _pageStartIndex || rowIndex >= _pageStartIndex + _page.Count)
            {
                // The window starts 75 rows before the request, so row 1000 loads 925 to 1224 and
                // scrolling back a little stays cached; near the top it clamps to 0.
                int newStart = Math.Max(0, rowIndex - 75);
                // The start index is set only after a successful fetch, so a failure leaves the
                // old page and start consistent.
                try { _page = _fetchPage(newStart, PageSize); _pageStartIndex = newStart; }
                catch (Exception) { return null; }
            }

            int local = rowIndex - _pageStartIndex;
            // A short page near the end of the data can still miss the requested row, which yields
            // null.
            return _page != null && local >= 0 && local < _page.Count ? _page[local] : null;
        }

        // Returns the cached row only if the row is already loaded, or null otherwise.
        public FileEventRecord PeekRow(int rowIndex)
        {
            // Never fetches; with no page loaded, start -1 still fails the bounds check through
            // the null test.
            int local = rowIndex - _pageStartIndex;
            return _page != null && local >= 0 && local < _page.Count ? _page[local] : null;
        }

        // Clears the cached page so the next request loads it again.
        public void Invalidate()
        {
            _page          = null;
            _pageStartIndex = -1;
        }
    }
}
