/*
 * Keeps a hall structure's finished output as a list of prefab names and counts, written as one
 * string on the structure's ZDO, so the store lives with the networked object rather than in this
 * component. Every operation re-reads that string with Read, changes the list and writes the whole
 * list back with Write, and nothing is cached between calls. Processors.TryStore calls Add as
 * output finishes, the take key calls Take to move items into the player's inventory a stack at a
 * time, and Spill empties the store onto the ground when the structure is destroyed. Summary feeds
 * both the Smelter hover postfixes and this component's own Hoverable text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    ///  The structure's store.
    ///
    ///  The vanilla smelter drops what it makes above itself, which on the sloped deck
    ///  means rolling off it.
    ///
    ///  So the structure keeps it in one ZDO string. There is no Inventory on the
    ///  structure at all; the only way out is the take key, which spells every item out.
    ///
    ///  Names come out the same way they went in: the item's own prefab name, since a
    ///  smelter conversion stores GameObject references whose .name is that.
    /// </summary>
    internal class HallProcessor : MonoBehaviour, Hoverable
    {
        /// <summary>ZDO key: "<prefabName>:<count>;<prefabName>:<count>" (all structures).</summary>
        internal const string Key = "LH_out";

        /// <summary>Distinct items a structure will hold at once.</summary>
        internal const int Slots = 10;

        private ZNetView _view;

        private Smelter _smelter;

        /// <summary>What kind of structure this is: its prefab name.</summary>
        internal string Kind { get; private set; }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _smelter = GetComponent<Smelter>();
            // Kind is the prefab name that RunFaster passes to Processors.SpeedOf to find this
            // structure's speed.
            Kind = Utils.GetPrefabName(gameObject);
        }

        private ZDO Record()
        {
            // Null when the view is missing or invalid. Read, Write, Add and Take all treat null
            // as "no store" and do nothing.
            return _view != null && _view.IsValid() ? _view.GetZDO() : null;
        }

        /// <summary>What is stored, in the order it came in.</summary>
        internal List<KeyValuePair<string, int>> Read()
        {
            var list = new List<KeyValuePair<string, int>>();
            var zdo = Record();
            if (zdo == null)
            {
                return list;
            }

            // For example, "Copper:3;Coal:12" reads back as Copper 3 then Coal 12, in the order
            // stored.
            var text = zdo.GetString(Key, "");
            if (string.IsNullOrEmpty(text))
            {
                return list;
            }

            foreach (var part in text.Split(';'))
            {
                if (part.Length == 0)
                {
                    continue;
                }

                // Splitting on the last colon keeps any colon inside the name. A split of 0 or
                // less skips parts with no colon or an empty name.
                var split = part.LastIndexOf(':');
                if (split <= 0)
                {
                    continue;
                }

                int count;
                // Unparseable, zero or negative counts are skipped, so a damaged entry drops out
                // without failing the whole read.
                if (!int.TryParse(part.Substring(split + 1), out count) || count <= 0)
                {
                    continue;
                }

                list.Add(new KeyValuePair<string, int>(part.Substring(0, split), count));
            }
            return list;
        }

        /// <summary>
        /// Rebuilds the whole string from the list. An empty list writes an empty string, which
        /// Read returns as an empty store.
        /// </summary>
        private void Write(List<KeyValuePair<string, int>> list)
        {
            var zdo = Record();
            if (zdo == null)
            {
                return;
            }

            var b = new StringBuilder();
            foreach (var e in list)
            {
                // Entries at 0 or below are left out. This is how Take and Spill remove kinds that
                // have been emptied.
                if (e.Value <= 0)
                {
                    continue;
                }

                if (b.Length > 0)
                {
                    b.Append(';');
                }

                b.Append(e.Key).Append(':').Append(e.Value);
            }
            zdo.Set(Key, b.ToString());
        }

        /// <summary>
        ///  Keep one finished item.
        ///
        ///  Returns false when the store is full, so the caller can fall back to the
        ///  ordinary drop rather than losing the item.
        /// </summary>
        /// <param name="item">The item that finished.</param>
        /// <param name="count">How many finished now.</param>
        internal bool Add(string item, int count)
        {
            // With no valid ZDO the store refuses, and TryStore's caller falls back to the vanilla
            // drop.
            if (string.IsNullOrEmpty(item) || count <= 0 || Record() == null)
            {
                return false;
            }

            var list = Read();
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Key != item)
                {
                    continue;
                }

                // A stack already being held: grow it rather than taking a new slot.
                var grown = (long)list[i].Value + count;
                list[i] = new KeyValuePair<string, int>(item, (int)System.Math.Min(grown, 2000000000L));
                Write(list);
                return true;
            }

            // The slot limit applies only to new kinds. With 10 kinds stored an eleventh is
            // refused, while the ten already held can still grow.
            if (list.Count >= Slots)
            {
                return false;
            }

            list.Add(new KeyValuePair<string, int>(item, count));
            Write(list);
            return true;
        }

        /// <summary>
        ///  What is stored, and how to take it: the lines added to the structure's
        ///  hover text.
        /// </summary>
        internal string Summary()
        {
            var list = Read();
            if (list.Count == 0)
            {
                return "Inside: nothing yet";
            }

            // One line instead of one per kind.
            var b = new StringBuilder("Inside: ");
            for (var i = 0; i < list.Count; i++)
            {
                if (i > 0) b.Append(", ");
                // Two kinds give one line like "Inside: <name> x3, <name> x12", with the key hint
                // on the line below.
                b.Append(Processors.Nice(list[i].Key)).Append(" x").Append(list[i].Value);
            }
            // "G" is shown when there is no take-key setting.
            var key = Plugin.TakeKey != null ? Plugin.TakeKey.Value.ToString() : "G";
            b.Append("\n[<color=yellow><b>").Append(key).Append("</b></color>] Take all");
            return b.ToString();
        }

        /// <param name="player">The player taking it.</param>
        internal void Take(Player player, string only)
        {
            if (player == null || Record() == null)
            {
                return;
            }

            // Taking empties the store, which is a write, so the taker claims the
            // structure first.
            _view.ClaimOwnership();

            var pack = player.GetInventory();
            if (pack == null)
            {
                return;
            }

            var list = Read();

            // An empty store should say so rather than go silent.
            if (list.Count == 0)
            {
                BindingHorn.Say("Nothing inside yet.");
                return;
            }

            var moved = 0;
            var left = 0;
            var took = new StringBuilder();
            for (var i = 0; i < list.Count; i++)
            {
                // When only is set, every other kind keeps its count and is not added to left.
                if (only != null && list[i].Key != only)
                {
                    continue;
                }

                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(list[i].Key) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    // Unknown prefab: it stays stored and counts as still inside.
                    left += list[i].Value;
                    continue;
                }

                // Items go in one full stack at a time. With a stack size of 50 and 120 stored,
                // the loop adds 50, 50, then 20, and Max(1, ...) keeps a stack size of 0 from
                // looping forever.
                var stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                var remaining = list[i].Value;
                while (remaining > 0)
                {
                    var take = Mathf.Min(remaining, stack);
                    // Checked before each stack. The first stack that will not fit ends this kind,
                    // and a smaller part of it is not tried.
                    if (!pack.CanAddItem(prefab, take))
                    {
                        break;
                    }

                    pack.AddItem(prefab, take);
                    remaining -= take;
                    moved += take;
                }

                // Only what actually went into the pack is reported as taken.
                var taken = list[i].Value - remaining;
                if (taken > 0)
                {
                    if (took.Length > 0)
                    {
                        took.Append(", ");
                    }

                    took.Append(taken).Append(' ').Append(Processors.Nice(list[i].Key));
                }

                left += remaining;
                // Writing back the remaining count, even 0, lets Write drop emptied kinds while
                // the rest keep their order.
                list[i] = new KeyValuePair<string, int>(list[i].Key, remaining);
            }

            Write(list);

            // moved is 0 when not even one stack fitted. Otherwise left decides between a partial
            // and a complete take.
            if (moved == 0)
            {
                BindingHorn.Say("Your pack is full.");
            }
            else if (left > 0)
            {
                BindingHorn.Say(string.Format("Took {0}. Your pack is full — {1} still inside.", took, left));
            }
            else
            {
                BindingHorn.Say(string.Format("Took {0}.", took));
            }
        }

        /// <summary>Spill what is stored as ground items - destroyed structure, lost output.</summary>
        internal void Spill()
        {
            var list = Read();
            if (list.Count == 0)
            {
                return;
            }

            // Cleared before anything spawns, so spilled items cannot also stay in the store to be
            // taken or spilled again.
            Write(new List<KeyValuePair<string, int>>());
            foreach (var e in list)
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(e.Key) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;  // unknown prefab: nothing to spawn
                }

                // With the cap: 100 stored items of a kind that stacks to 1 spawn 40 single drops,
                // then a 41st drop carrying the remaining 60.
                var stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                var remaining = e.Value;
                var n = 0;
                while (remaining > 0)
                {
                    // A kind that never stacks would make this loop the length of the
                    // stored output; past forty drops, the rest goes out as one.
                    var amount = n >= 40 ? remaining : Mathf.Min(remaining, stack);

                    // One drop per stack, each at a slightly different spot inside a
                    // small radius above the structure.
                    var pos = transform.position
                        + Vector3.up
                        + UnityEngine.Random.insideUnitSphere * 0.3f;
                    // Each drop gets a random yaw on top of its random position.
                    var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
                    var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                    var spawned = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (spawned != null)
                    {
                        // The spawned copy's stack is set to this drop's share. A copy without an
                        // ItemDrop keeps the prefab's own stack.
                        spawned.m_itemData.m_stack = amount;
                        ItemDrop.OnCreateNew(spawned, false);
                    }

                    remaining -= amount;
                    n++;
                }
            }
        }

        // -- Hoverable ---------------------------------------------------------------------------

        public string GetHoverText()
        {
            // Used when the crosshair hits this component directly. The Smelter hover postfixes
            // append the same Summary to the vanilla text.
            var text = GetHoverName();
            if (Localization.instance != null) text = Localization.instance.Localize(text);
            return text + "\n" + Summary();
        }

        public string GetHoverName()
        {
            // This is the smelter's name token, which GetHoverText localizes. It is empty when
            // there is no Smelter.
            return _smelter != null ? _smelter.m_name : "";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
