/*
 * Tracks permanent upgrades bought between runs. Ownership is stored only as node ids appended to
 * RunPersistence.Data.legacyPurchases, one entry per stack. Stacks counts those occurrences, and
 * CostOf doubles the base of 25 for each stack owned. CanBuy and Buy apply the same three checks:
 * a known id, stacks under the cap, and enough banked water. Buy then pays, records and saves. The
 * node table only carries text and the stack cap; nothing here applies an upgrade's effect.
 */
using System.Collections.Generic;

namespace Cinder
{
    // Between-run legacy tree: banked water buys small permanent upgrades, stacked per node.
    public static class LegacyTree
    {
        public const string BranchSense = "Sense";
        public const string BranchBody = "Body";
        public const string BranchJaw = "Jaw";
        public const string BranchWill = "Will";

        public const string SenseRange = "sense.range";
        public const string SenseWalkers = "sense.walkers";
        public const string BodyTurn = "body.turn";
        public const string BodyHide = "body.hide";
        public const string JawGape = "jaw.gape";
        public const string JawGullet = "jaw.gullet";
        public const string WillThrows = "will.throws";
        public const string WillCalm = "will.calm";

        /// <summary>
        /// Immutable description of one node. DisplayName and EffectLine are display text only, and
        /// MaxStacks is what Buy and CanBuy check against.
        /// </summary>
        public readonly struct Node
        {
            public readonly string Id;
            public readonly string Branch;
            public readonly string DisplayName;
            public readonly string EffectLine;
            public readonly int MaxStacks;

            public Node(string id, string branch, string displayName, string effectLine, int maxStacks)
            {
                Id = id;
                Branch = branch;
                DisplayName = displayName;
                EffectLine = effectLine;
                MaxStacks = maxStacks;
            }
        }

        public static readonly string[] Branches = { BranchSense, BranchBody, BranchJaw, BranchWill };

        /// <summary>
        /// Every node in the table uses this cap.
        /// </summary>
        private const int MaxStacksPerNode = 3;
        private const int BaseCost = 25; // cost doubles per stack: 25, 50, 100 = 175 per 3-stack node

        public static readonly Node[] Nodes =
        {
            new Node(SenseRange, BranchSense, "Deeper Senses", "+25% sense/ring range per stack", MaxStacksPerNode),
            new Node(SenseWalkers, BranchSense, "Walker Sense", "Walkers and hook parties become sense-ring contacts", MaxStacksPerNode),
            new Node(BodyTurn, BranchBody, "Quicker Coils", "+20% turn rate per stack", MaxStacksPerNode),
            new Node(BodyHide, BranchBody, "Thicker Hide", "x0.8 incoming damage per stack", MaxStacksPerNode),
            new Node(JawGape, BranchJaw, "Wider Gape", "+0.4 m mouth radius per stack", MaxStacksPerNode),
            new Node(JawGullet, BranchJaw, "Deeper Gullet", "x1.15 water captured per feed, per stack", MaxStacksPerNode),
            new Node(WillThrows, BranchWill, "Steadier Grip", "+1 extra throw per stack", MaxStacksPerNode),
            new Node(WillCalm, BranchWill, "Inner Calm", "x0.7 pressure draw per stack (floor ~0.34)", MaxStacksPerNode),
        };

        // Eight nodes — a linear scan by id is enough.
        private static bool TryFind(string id, out Node node)
        {
            for (int i = 0; i < Nodes.Length; i++)
            {
                if (Nodes[i].Id == id) { node = Nodes[i]; return true; }
            }
            node = default;
            return false;
        }

        /// <summary>
        /// An id that was never bought, or is not in the table, counts 0. Each call scans the whole
        /// purchase list.
        /// </summary>
        public static int Stacks(string id)
        {
            List<string> p = RunPersistence.Data.legacyPurchases;
            int count = 0;
            for (int i = 0; i < p.Count; i++) if (p[i] == id) count++;
            return count;
        }

        public static int CostOf(string id)
        {
            // An unknown id still prices at 25; Buy and CanBuy reject it before cost matters.
            return BaseCost * (1 << Stacks(id)); // stacks 0,1,2 -> 25,50,100
        }

        // Buy's own admission check, with nothing changed.
        public static bool CanBuy(string id)
        {
            if (!TryFind(id, out Node node)) return false;
            if (Stacks(id) >= node.MaxStacks) return false;
            return RunPersistence.Data.bankedWater >= CostOf(id);
        }

        /// <summary>
        /// Returns false and leaves the save untouched for an unknown id, a maxed node or too
        /// little water. Example: with 60 banked water, a node with one stack costs 50, leaving 10
        /// water and two stacks, then the save is written.
        /// </summary>
        public static bool Buy(string id)
        {
            if (!TryFind(id, out Node node)) return false;
            if (Stacks(id) >= node.MaxStacks) return false;
            // Priced before the purchase is recorded, because CostOf reads the stack count that
            // the append would raise.
            int cost = CostOf(id);
            RunPersistence.SaveData d = RunPersistence.Data;
            if (d.bankedWater < cost) return false;
            d.bankedWater -= cost;
            d.legacyPurchases.Add(id);
            RunPersistence.Save();
            return true;
        }

        // Smallest current cost among nodes that still have stacks left; -1 when the tree is maxed.
        public static int CheapestAvailableCost()
        {
            int best = -1;
            for (int i = 0; i < Nodes.Length; i++)
            {
                // Maxed nodes are skipped. On a fresh save every node costs 25, so the result is
                // 25.
                if (Stacks(Nodes[i].Id) >= Nodes[i].MaxStacks) continue;
                int cost = CostOf(Nodes[i].Id);
                if (best < 0 || cost < best) best = cost;
            }
            return best;
        }
    }
}
