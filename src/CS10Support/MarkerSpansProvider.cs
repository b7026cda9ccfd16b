using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Xout = SyvoRix.VS10X.Common.Xout;

namespace SyvoRix.VS10X.CS10Support
{
    #region Marker kinds

    internal enum MarkerKind
    {
        Marker9
    }

    #endregion

    #region Marker spans

    /// <summary>
    /// Highlights spans of one view's buffer, kept apart by kind so each kind is cleared on its own.
    /// </summary>
    internal class MarkerSpansProvider : ITagger<TextMarkerTag>
    {
        /// <summary>
        /// A marker format Visual Studio already defines, so no format definition of our own is needed.
        /// </summary>
        private static readonly TextMarkerTag _tag = new TextMarkerTag("MarkerFormatDefinition/HighlightedReference");

        private Dictionary<MarkerKind, List<SnapshotSpan>> _spans = new Dictionary<MarkerKind, List<SnapshotSpan>>();

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        protected void OnTagsChanged(SnapshotSpan span)
        {
            EventHandler<SnapshotSpanEventArgs> handler = TagsChanged;
            if (handler != null) handler(this, new SnapshotSpanEventArgs(span));
        }

        public void AddSnapshotSpan(MarkerKind kind, SnapshotSpan span)
        {
            List<SnapshotSpan> spans;
            if (!this._spans.TryGetValue(kind, out spans))
            {
                spans = new List<SnapshotSpan>();
                this._spans[kind] = spans;
            }
            spans.Add(span);
            this.OnTagsChanged(span);
        }

        public void Clear(MarkerKind kind)
        {
            List<SnapshotSpan> spans;
            if (this._spans.TryGetValue(kind, out spans))
            {
                this._spans.Remove(kind);
                foreach (SnapshotSpan span in spans)
                {
                    // Reported where the text now stands, since edits may have moved it.
                    this.OnTagsChanged(span.TranslateTo(span.Snapshot.TextBuffer.CurrentSnapshot, SpanTrackingMode.EdgeExclusive));
                }
            }
        }

        /// <summary>
        /// Each stored span is carried forward to the snapshot asked about, so edits since it was
        /// added move the highlight with the text.
        /// </summary>
        public IEnumerable<ITagSpan<TextMarkerTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            if (spans.Count == 0)
            {
                yield break;
            }

            ITextSnapshot snapshot = spans[0].Snapshot;
            foreach (List<SnapshotSpan> kindSpans in this._spans.Values)
            {
                foreach (SnapshotSpan span in kindSpans)
                {
                    SnapshotSpan translated = span.TranslateTo(snapshot, SpanTrackingMode.EdgeExclusive);
                    if (spans.IntersectsWith(new NormalizedSnapshotSpanCollection(translated)))
                    {
                        yield return new TagSpan<TextMarkerTag>(translated, _tag);
                    }
                }
            }
        }
    }

    #endregion

    #region Tagger provider

    /// <summary>
    /// Makes one MarkerSpansProvider per view and keeps it in the view's properties under
    /// "MarkerSpansProvider92", where the view sink looks for it.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("text")]
    [TagType(typeof(TextMarkerTag))]
    internal sealed class MarkerSpansTaggerProvider : IViewTaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            try
            {
                // Only the view's own buffer is highlighted; projected or embedded buffers get none.
                if (textView.TextBuffer != buffer)
                {
                    return null;
                }
                return textView.Properties.GetOrCreateSingletonProperty("MarkerSpansProvider92", () => new MarkerSpansProvider()) as ITagger<T>;
            }
            catch (Exception e)
            {
                Xout.LogExc(e);
                return null;
            }
        }
    }

    #endregion
}
