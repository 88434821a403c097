/*
 * Pairs a list of ImageItem objects with a Properties value holding priority, a bounding box, an
 * add-to-moment flag and a cancellable flag, all fixed at construction.
 */
using Microsoft.Xna.Framework.Media;
using System;
using System.Collections.Generic;
using System.Windows;

namespace PhotoBeamer {
    public class SynchronizeRequest {
        public Properties SynchronizeProperties { get; private set; }
        public List<ImageItem> ImageItems { get; private set; }

        public SynchronizeRequest(Properties properties, List<ImageItem> imageItems) {
            this.SynchronizeProperties = properties;
            this.ImageItems = imageItems;
        }

        public class Properties : IEquatable<Properties> {
            public int Priority { get; private set; }
            public Size BoundingBox { get; private set; }
            public bool AddToMoment { get; private set; }
            public bool Cancellable { get; private set; }

            public Properties(int priority, int boundingWidth, int boundingHeight, bool addToMoment, bool cancellable) {
                this.Priority = priority;
                // Size stores doubles, so the integer width and height are widened; a 1024 by 768
                // box becomes Size(1024.0, 768.0).
                this.BoundingBox = new Size(boundingWidth, boundingHeight);
                this.AddToMoment = addToMoment;
                this.Cancellable = cancellable;
            }

            /// <summary>
            /// Cancellable is left out of the comparison, so two Properties that differ only in
            /// that flag count as equal.
            /// </summary>
            public bool Equals(Properties other) {
                return this.BoundingBox.Height == other.BoundingBox.Height
                && this.BoundingBox.Width == other.BoundingBox.Width
                && this.Priority == other.Priority
                && this.AddToMoment == other.AddToMoment;
            }
        }
    }
}
