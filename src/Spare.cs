/*
 * Holds a shared memory budget for recent skins across three caching engines. Next hands out
 * stamps from one increasing counter, so ages can be compared across engines. Trim evicts
 * whichever engine holds the oldest entry until the combined total fits the budget.
 */
using System;

namespace Exuvia
{
    /// <summary>
    /// Общий запас памяти для недавних скинов: атласы, картинки и листы спрайтов. Каждый размещённый
    /// скин получает метку свежести (Next); когда запас больше BudgetMb, убирается самое давнее
    /// из всех трёх движков, пока запас не уложится в предел.
    /// </summary>
    static class Spare
    {
        internal static int BudgetMb = 1024;
        static long stamp;

        internal static long Next() => ++stamp;

        /// <summary>
        /// Shifting right by 20 turns bytes into whole MiB, rounding down.
        /// </summary>
        internal static long TotalMb => (Engine.SpareBytes + T2D.SpareBytes + SpriteEngine.SpareBytes) >> 20;

        internal static void Trim()
        {
            // A negative budget is clamped to zero, which evicts everything evictable; 1024 gives
            // 1073741824 bytes.
            long cap = (long)Math.Max(0, BudgetMb) << 20;
            Engine.RefreshIdle();
            int atlases = 0, pictures = 0, sheetSets = 0;
            // The 100000 cap bounds the loop even if eviction never brings the total under the
            // budget.
            for (int i = 0; i < 100000; i++)
            {
                if (Engine.SpareBytes + T2D.SpareBytes + SpriteEngine.SpareBytes <= cap)
                    break;
                long ea = Engine.OldestSpare, et = T2D.OldestSpare, es = SpriteEngine.OldestSpare;
                // long.MaxValue means that engine holds no spare entries. Ties go to Engine, then
                // T2D, and a failed eviction ends the loop instead of retrying.
                if (ea != long.MaxValue && ea <= et && ea <= es) { if (!Engine.EvictOldestSpare()) break; atlases++; }
                else if (et != long.MaxValue && et <= es) { if (!T2D.EvictOldestSpare()) break; pictures++; }
                else if (es != long.MaxValue) { if (!SpriteEngine.EvictOldestSpare()) break; sheetSets++; }
                else break;
            }
            if (atlases + pictures + sheetSets > 0)
                Plugin.Log.LogInfo("Exuvia: запас недавних скинов превысил " + BudgetMb + " МБ — убрано давно не нужное: атласов " + atlases +
                                   ", картинок меню и интерфейса " + pictures + ", наборов листов спрайтов " + sheetSets +
                                   "; осталось про запас " + TotalMb + " МБ.");
        }
    }
}
