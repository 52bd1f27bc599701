// Stand-in for the weighted-random-pick library: a list of items with probabilities (add, remove, normalise).
using System;
using System.Collections.Generic;

namespace Il2CppRNGNeeds
{
    public class ProbabilityItem<T>
    {
        public T Value;
        public float Probability;
        public ProbabilityItem() { }
        public ProbabilityItem(T value, float probability) { Value = value; Probability = probability; }
    }

    public class ProbabilityList<T>
    {
        readonly List<ProbabilityItem<T>> items = new List<ProbabilityItem<T>>();
        public int ItemCount => items.Count;
        public ProbabilityItem<T> GetProbabilityItem(int index) => items[index];
        public void AddItem(ProbabilityItem<T> item) { if (item != null) items.Add(item); }
        public void RemoveItem(ProbabilityItem<T> item, bool normalize) { items.Remove(item); if (normalize) NormalizeProbabilities(); }

        public void NormalizeProbabilities()
        {
            float sum = 0f;
            foreach (var i in items) sum += i.Probability;
            if (sum <= 0f) { foreach (var i in items) i.Probability = items.Count > 0 ? 1f / items.Count : 0f; return; }
            foreach (var i in items) i.Probability /= sum;
        }
    }
}
