/*
 * Tracks one resource load as it moves from the ground into a carrier and on to delivery, with
 * optional per-crystal and per-source sub-stocks. Gather moves amount from remaining into carried,
 * and Deposit moves it from carried into delivered, so these calls leave the sum of the three
 * unchanged. GatherCrystal and GatherFrom first cap the request by their own sub-stock and then go
 * through Gather. MarkDeposit records where deliveries landed, merging drops close together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    [Serializable] // non-asset, but it is a data-container
    public sealed class ResourceCycle
    {
        
        public const float Capacity = 10f;
        public GatheredMaterial kind;
        public float remaining = Capacity, carried, delivered;
        public float growth;
        public List<DepositMark> deposits = new List<DepositMark>();

        public float[] crystalStocks;
        public bool[] crystalShattered;
        public float[] fiberWear;
        public const int CrystalsPerLoad = 5;
        /// <summary>
        /// Stock is split over at most five crystals: three crystals get 3.33 each, eight get 2
        /// each.
        /// </summary>
        public float CrystalShare => crystalStocks is { Length: > 0 } ? Capacity / Math.Min(crystalStocks.Length, CrystalsPerLoad) : Capacity;
        public float CrystalFraction(int index) => crystalStocks is null ? 0f : Mathf.Clamp01(crystalStocks[index] / CrystalShare);
        public void PrepareCrystals(int count)
        {
            // A matching length keeps the existing shattered flags; a new array starts all false.
            if (crystalShattered is null || crystalShattered.Length != count) crystalShattered = new bool[count];
            float share = Capacity / Math.Min(count, CrystalsPerLoad);
            if (crystalStocks is { Length: var length } && length == count)
            {
                // When there are more than five crystals and all stocks fit within Capacity /
                // count, they are rescaled by share / oldShare: with 8 crystals, 1.25 becomes 2
                // and 0.5 becomes 0.8. The largest stock then exceeds oldShare, so a second call
                // leaves them alone.
                float oldShare = Capacity / count, largest = 0f;
                foreach (float old in crystalStocks) largest = Math.Max(largest, old);
                if (count > CrystalsPerLoad && largest <= oldShare + 0.001f && largest > 0f)
                {
                    for (int i = 0; i < count; i++) crystalStocks[i] = crystalStocks[i] / oldShare * share;
                }
                return;
            }
            crystalStocks = new float[count];
            for (int i = 0; i < count; i++) crystalStocks[i] = remaining > 0.001f ? share : 0f;
        }
        public float GatherCrystal(int index, float requested)
        {
            if (crystalStocks is null || index < 0 || index >= crystalStocks.Length) return 0f;
            // Gather may return less than the crystal holds when remaining or carry room is lower;
            // only what was actually taken leaves the stock.
            float got = Gather(Math.Min(requested, crystalStocks[index])); crystalStocks[index] -= got; return got;
        }

        public float[] sourceStocks;
        public void PrepareSources(float[] weights)
        {
            int count = weights.Length;
            // With one source or none, SourceStock and GatherFrom fall back to remaining for
            // source 0.
            if (count <= 1) { sourceStocks = null; return; }
            if (sourceStocks is { Length: var length } && length == count)
            {
                float total = 0f;
                foreach (float part in sourceStocks) total += part;
                // Stocks that still add up to remaining within 0.01 are kept; otherwise they are
                // redistributed.
                if (Math.Abs(total - remaining) < 0.01f) return;
            }
            float sum = 0f;
            foreach (float weight in weights) sum += Math.Max(0f, weight);
            sourceStocks = new float[count];
            // Negative weights count as 0 and an all-zero set splits evenly: weights {3, 1} with
            // remaining 8 give {6, 2}.
            for (int i = 0; i < count; i++) sourceStocks[i] = sum > 0f ? remaining * Math.Max(0f, weights[i]) / sum : remaining / count;
        }
        public float SourceStock(int source) => sourceStocks is null ? (source == 0 ? remaining : 0f) : (source >= 0 && source < sourceStocks.Length ? sourceStocks[source] : 0f);
        public float GatherFrom(int source, float requested)
        {
            if (sourceStocks is null) return source == 0 ? Gather(requested) : 0f;
            if (source < 0 || source >= sourceStocks.Length) return 0f;
            float got = Gather(Math.Min(requested, sourceStocks[source]));
            // Floored at 0 so float rounding cannot leave a negative stock.
            sourceStocks[source] = Math.Max(0f, sourceStocks[source] - got);
            return got;
        }

        public void MarkDeposit(Vector3 position, float amount)
        {
            if (amount <= 0f) return;
            deposits ??= new();
            DepositMark mine = null;
            // Searches from the newest mark, so a drop merges into the latest mark within 1.5
            // units.
            for (int i = deposits.Count - 1; i >= 0; i--)
                if (Vector3.Distance(deposits[i].position, position) < 1.5f) { mine = deposits[i]; break; }
            if (mine is not null && Vector3.Distance(mine.position, position) < 1.5f) { mine.amount += amount; return; }
            deposits.Add(new DepositMark { position = position, amount = amount });
        }
        public bool Complete => delivered >= Capacity - .001f;
        public float Gather(float requested)
        {
            // NaN comparisons are false, so a plain min/max clamp lets it through.
            if (float.IsNaN(requested) || float.IsInfinity(requested) || requested <= 0f) return 0f;
            // remaining 4, carried 7, requested 5 gives min(5, 4, 3) = 3.
            float got = Math.Min(requested, Math.Min(remaining, Capacity - carried));
            remaining -= got;
            carried += got;
            return got;
        }
        public float Deposit(float requested)
        {
            if (float.IsNaN(requested) || float.IsInfinity(requested) || requested <= 0f) return 0f;
            // carried 3, delivered 8, requested 5 gives min(5, 3, 2) = 2.
            float put = Math.Min(requested, Math.Min(carried, Capacity - delivered));
            carried -= put;
            delivered += put;
            return put;
        }
        [Serializable]
        public sealed class DepositMark
        {
            public Vector3 position;
            public float amount;
        }
    }
}
