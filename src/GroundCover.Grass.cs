using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// A fixed sample of low-plant instances watched by the pop counter.
    public sealed partial class GroundCover // Grass pop sample.
    {
        readonly List<Watched> grassSample = new List<Watched>();

        /// Picks every 211th tuft or cushion instance for the pop counter.
        void BuildPopSample()
        {
            int seen = 0;
            for (int t = 0; t < tiles.Count; t++)
                for (int l = 0; l < layers.Length; l++)
                {
                    if (layers[l].stone || layers[l].upright) continue;
                    for (int v = 0; v < tiles[t].instances[l].Length; v++)
                    {
                        Matrix4x4[] block = tiles[t].instances[l][v];
                        for (int i = 0; i < block.Length; i++)
                        {
                            // One counter runs across all tiles, layers and variants, so the
                            // sample is every 211th low-plant instance in build order.
                            if (++seen % 211 != 0) continue;
                            Vector3 root = block[i].GetColumn(3);
                            float height = block[i].GetColumn(1).magnitude;
                            grassSample.Add(new Watched
                            {
                                tile = t, layer = l, variant = v, index = i,
                                center = root + Vector3.up * height * 0.4f,
                                radius = height * 0.5f + 0.2f,
                                rank = Rank(root.x, root.z),
                            });
                        }
                    }
                }
        }

        /// One watched blade and whether it was drawn and in view last frame.
        sealed class Watched
        {
            public int tile;
            public int layer;
            public int variant;
            public int index;
            public Vector3 center;
            public float radius;
            public float rank;
            public bool was;
            public bool wasInView;
        }
    }
}
