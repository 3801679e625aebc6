/*
 * Defines the refill rules for tanks. A pack may be taken only if it fits entirely into the free
 * room, and the largest such pack is preferred. BuildTableMarkdown applies these rules to sample
 * tank levels for every tier. LogOnce logs that table and writes it to the user's documents
 * folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace EVTAVIA.HealerDrone
{
    /// <summary>
    /// Per-tank refill: 25/50/100 HP packs, must be on ground, pack must fit wholly into free room.
    /// Table text regenerates on plugin load and writes Documents/EVTAVIA/REFILL-TABLE.md.
    /// </summary>
    internal static class MedkitTable
    {
        /// <summary>
        /// BestPackForRoom scans the whole array, so order does not matter, but the band text in
        /// the table is fixed and must be changed by hand with it.
        /// </summary>
        internal static readonly int[] Packs = { 25, 50, 100 };

        /// <summary>
        /// Example: room 75 fits 25 and 50 but not 100, so it returns 50; room 24 fits nothing and
        /// returns 0, as does any room of zero or less.
        /// </summary>
        internal static int BestPackForRoom(int room)
        {
            if (room <= 0) return 0;
            int best = 0;
            for (int i = 0; i < Packs.Length; i++)
                if (Packs[i] <= room && Packs[i] > best) best = Packs[i];
            return best;
        }

        /// <summary>
        /// Example: tank 75/150 with a 100 pack has room 75, and 100 exceeds 75, so it fails. A
        /// full or overfull tank, or a non-positive max or pack, also fails.
        /// </summary>
        internal static bool CanSip(int tankHp, int tankMax, int packHp)
        {
            if (packHp <= 0 || tankMax <= 0) return false;
            int room = tankMax - tankHp;
            if (room <= 0) return false;
            return packHp <= room;
        }

        /// <summary>
        /// Needs the pack both to fit and to be the largest that fits; at 75/150 a 25 fits but 50
        /// is preferred, so 25 returns false.
        /// </summary>
        internal static bool IsPreferredPack(int tankHp, int tankMax, int packHp)
        {
            if (!CanSip(tankHp, tankMax, packHp)) return false;
            int room = tankMax - tankHp;
            return packHp == BestPackForRoom(room);
        }

        /// <summary>
        /// All or nothing: either the whole pack or 0, never a partial amount.
        /// </summary>
        internal static int Give(int tankHp, int tankMax, int packHp)
        {
            return CanSip(tankHp, tankMax, packHp) ? packHp : 0;
        }

        internal static string BuildTableMarkdown()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# EVTAVIA refill table (1.8.35)");
            sb.AppendLine();
            sb.AppendLine("Rule: auto-sip **ground** packs only. Never held/used by player.");
            sb.AppendLine("Pick the **largest** pack that fits wholly into free room (`pack <= room`).");
            sb.AppendLine("No ≤40% gate. No waste allowance (never eat a 100 into a 75 hole).");
            sb.AppendLine();
            sb.AppendLine("Packs: **25 / 50 / 100** HP.");
            sb.AppendLine();
            foreach (var t in Plugin.Tiers)
            {
                int mx = t.TankHp;
                sb.Append("## ").Append(t.Name).Append(" (tank ").Append(mx).Append(" HP)").AppendLine();
                sb.AppendLine();
                sb.AppendLine("| tank now | room | takes | after |");
                sb.AppendLine("|---------:|-----:|------:|------:|");
                // sample tank states
                var tankStates = new HashSet<int>();
                foreach (int x in new[] { 0, 10, 25, 40, 50, 75, 90, 100, mx - 25, mx - 50, mx - 100, mx })
                {
                    // Example with a 50 HP tank: 75, 90 and 100 all clamp to 50, and 50 minus 100
                    // clamps to 0, so each gives one row.
                    int cur = Mathf.Clamp(x, 0, mx);
                    if (!tankStates.Add(cur)) continue;

                    int room = mx - cur;
                    int pack = BestPackForRoom(room);
                    // No pack fits when room is under 25, including a full tank, so that row shows
                    // wait.
                    if (pack <= 0)
                    {
                        sb.Append("| ").Append(cur).Append('/').Append(mx).Append(" | ").Append(room).Append(" | — | wait |").AppendLine();
                    }
                    else
                    {
                        int nh = cur + pack;
                        string after = $"{nh}/{mx}";
                        sb.Append("| ").Append(cur).Append('/').Append(mx).Append(" | ").Append(room).Append(" | ").Append(pack).Append(" | ").Append(after).Append(" |").AppendLine();
                    }
                }
                sb.AppendLine();
                sb.AppendLine("Room bands:");
                sb.AppendLine("- room **1–24**: wait (no pack fits)");
                sb.AppendLine("- room **25–49**: take **25**");
                sb.AppendLine("- room **50–99**: take **50** (not 100)");
                sb.AppendLine("- room **100+**: take **100**");
                sb.AppendLine();
            }
            sb.AppendLine("Example (your case): MV-150 at **75/150** (room 75) → takes **50** → **125/150**. Does **not** take 100.");
            return sb.ToString();
        }

        internal static void LogOnce()
        {
            string md = BuildTableMarkdown();
            // Carriage returns are removed for the log only; the file keeps the line endings as
            // built.
            Plugin.Log.LogInfo(md.Replace("\r", ""));
            try
            {
                string docs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                string dir = Path.Combine(docs, "EVTAVIA");
                // Creating an existing directory does nothing. Any file-system failure is logged
                // as a warning after the table has already gone to the log.
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "REFILL-TABLE.md"), md);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("EVTAVIA could not write REFILL-TABLE.md: " + ex.Message);
            }
        }
    }
}
