/*
 * Stores exactly eight channel values and exposes them read-only through IReadOnlyList. A value is
 * built either from a collection, which is copied, or from a device reply of values split on
 * single spaces and parsed with the TryParse extension. ToString joins the values with a space,
 * using ToParameterString, which subclasses can override to change how one value is written.
 */
using GALMEZA.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace GALMEZA.Hardware.Devices
{
    [SupportedOSPlatform("windows")]
    public abstract class VisionLampPatternBase<T> : IReadOnlyList<T>
    {
        protected const int _expectedCollectionCount = VisionLampController.NumberOfChannels;
        protected const char _paramDelimiter = VisionLampController.ParameterDelimiter;

        // Make visible to child classes
        protected IReadOnlyList<T> Collection { get; set; }

        /// <summary>
        /// Accepts a collection of exactly 8 elements
        /// </summary>
        public VisionLampPatternBase(ICollection<T> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException(nameof(collection));
            }

            // A null collection throws first; any count other than eight is rejected, including
            // empty.
            if (collection.Count != _expectedCollectionCount)
            {
                throw new ArgumentException($"A led control pattern for vision lamp should contain {_expectedCollectionCount} elements.", nameof(collection));
            }

            // ToList copies the values, so later changes to the caller's collection do not reach
            // the pattern.
            Collection = collection.ToList();
        }

        /// <summary>
        /// Accepts a string based on the system response
        /// </summary>
        public VisionLampPatternBase(string response)
        {
            if(string.IsNullOrWhiteSpace(response))
            {
                throw new ArgumentException($"'{nameof(response)}' cannot be null or whitespace.", nameof(response));
            }

            Collection = ExtractDutyCyclesFromResponse(response);
        }

        /// <summary>
        /// Parse value to string to a command parameter string
        /// </summary>
        protected virtual string ToParameterString(T value)
        {
            return value.ToString();
        }

        // IReadOnlyList implementation
        public int Count => Collection.Count;
        public T this[int index] => Collection[index];

        public IEnumerator<T> GetEnumerator() => Collection.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString()
        {
            // For example, values 10, 20 and 0 through the last channel produce "10 20 0 ...",
            // with exactly one space between values.
            return string.Join(_paramDelimiter, Collection.Select(ToParameterString));
        }

        private static List<T> ExtractDutyCyclesFromResponse(string response)
        {
            // The reply is split on each single space without being trimmed first, so a doubled or
            // trailing space adds a chunk and fails the count check.
            var chunks = response.Split(" ").ToList();
            if (chunks.Count != _expectedCollectionCount)
            {
                throw new InvalidOperationException($"A led control pattern for vision lamp should contain {_expectedCollectionCount} elements.");
            }

            var collection = new List<T>();
            foreach (var chunk in chunks)
            {
                // Each chunk is trimmed before parsing; one value that does not parse rejects the
                // whole reply.
                if (!chunk.Trim().TryParse<T>(out var value))
                {
                    throw new InvalidOperationException($"Could not parse expected element '{chunk}' to '{typeof(T).Name}' type.");
                }

                collection.Add(value);
            }

            return collection;
        }
    }
}
