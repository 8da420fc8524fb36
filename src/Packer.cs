/*
 * Packs rectangles onto as few pages as it can with shelf packing. The pictures are taken tallest
 * first and laid left to right in rows (shelves); a picture goes onto the open shelf of the first
 * page where it fits, else onto a new shelf below, else onto a new page. Neighbours are kept pad
 * pixels apart, and every page is cut down to the area its pictures use. X and Y count from the
 * page's top-left corner, the way SpriteEngine reads them.
 */
using System.Collections.Generic;

namespace Exuvia
{
    internal static class Packer
    {
        /// <summary>
        /// Items lists the placed pictures, Pages the size of each page in order, and TooBig the
        /// indices of pictures wider or taller than the page limit, which appear in no Item.
        /// </summary>
        internal sealed class Result
        {
            internal readonly List<Item> Items = new List<Item>();
            internal readonly List<Page> Pages = new List<Page>();
            internal readonly List<int> TooBig = new List<int>();
        }

        /// <summary>
        /// Where picture Index went: page number and the top-left pixel on that page.
        /// </summary>
        internal sealed class Item
        {
            internal int Index;
            internal int Page;
            internal int X;
            internal int Y;
        }

        internal sealed class Page
        {
            internal int W;
            internal int H;
        }

        /// <summary>
        /// The open shelf of one page: its top, height and the next free x, where the first
        /// picture of a shelf sits at x 0.
        /// </summary>
        private sealed class Shelf
        {
            internal int Top;
            internal int Height;
            internal int X;
        }

        /// <summary>
        /// Packs widths[i]×heights[i] for every i. No page is wider or taller than maxPage, and
        /// pad pixels are left between pictures but not at the page edges. The result depends only
        /// on the sizes and their order, so the same input always gives the same places.
        /// </summary>
        internal static Result Pack(int[] widths, int[] heights, int maxPage, int pad)
        {
            Result result = new Result();
            List<int> order = new List<int>();
            for (int i = 0; i < widths.Length; i++)
            {
                if (widths[i] > maxPage || heights[i] > maxPage)
                {
                    result.TooBig.Add(i);
                }
                else
                {
                    order.Add(i);
                }
            }
            // Tallest first, then widest, then by index; the index makes ties stable.
            order.Sort(delegate(int a, int b)
            {
                if (heights[a] != heights[b]) return heights[b].CompareTo(heights[a]);
                if (widths[a] != widths[b]) return widths[b].CompareTo(widths[a]);
                return a.CompareTo(b);
            });
            List<Shelf> shelves = new List<Shelf>();
            foreach (int index in order)
            {
                int w = widths[index];
                int h = heights[index];
                Item item = new Item();
                item.Index = index;
                item.Page = -1;
                for (int p = 0; p < shelves.Count && item.Page < 0; p++)
                {
                    Shelf shelf = shelves[p];
                    // Pictures come tallest first, so whatever fits across an open shelf also fits
                    // in its height.
                    if (shelf.X + pad + w <= maxPage)
                    {
                        item.Page = p;
                        item.X = shelf.X + pad;
                        item.Y = shelf.Top;
                        shelf.X = item.X + w;
                    }
                    else if (shelf.Top + shelf.Height + pad + h <= maxPage)
                    {
                        shelf.Top += shelf.Height + pad;
                        shelf.Height = h;
                        shelf.X = w;
                        item.Page = p;
                        item.X = 0;
                        item.Y = shelf.Top;
                    }
                }
                if (item.Page < 0)
                {
                    Shelf shelf = new Shelf();
                    shelf.Height = h;
                    shelf.X = w;
                    shelves.Add(shelf);
                    result.Pages.Add(new Page());
                    item.Page = shelves.Count - 1;
                }
                // Each page grows to the right and bottom edges of what it holds.
                Page page = result.Pages[item.Page];
                if (item.X + w > page.W) page.W = item.X + w;
                if (item.Y + h > page.H) page.H = item.Y + h;
                result.Items.Add(item);
            }
            return result;
        }
    }
}
