/*
 * Helper types for vertex data: a comparer that orders index/weight pairs by weight, and a record
 * describing one vertex element by semantic, format, size, offset and semantic index.
 */
using System;
using System.Collections.Generic;

namespace VVVV.Nodes.FBX
{
    public class WeightComparer : Comparer<Tuple<int, float>>
    {
        public override int Compare(Tuple<int, float> x, Tuple<int, float> y)
        {
            // Orders ascending by weight only, ignoring the index: (5, 0.2f) sorts before (2,
            // 0.7f), and equal weights compare as 0.
            if (x.Item2 < y.Item2)
                return -1;
            if (x.Item2 == y.Item2)
                return 0;
            return 1;
        }
    }
    public class VertexComponent : IDisposable
    {
        public String Semantic;
        public String Format;
        public int Size;
        public int Offset;

        public int SemanticIndex;

        public VertexComponent(String sem, String form, int s, int o, int sid)
        {
            this.Semantic = sem;
            this.Format = form;
            this.Size = s;
            this.Offset = o;

            this.SemanticIndex = sid;
        }

        public VertexComponent()
        {
        }
        protected virtual void Dispose(bool disposing)
        {
        }
        
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
