/*
 * Exercises the marker tagger and its provider against mocked text objects in which the buffer's
 * current snapshot is the very snapshot the spans are made on. Every TranslateTo is therefore to
 * the same snapshot, and spans come back unchanged. The tests follow one tagger from creation
 * through adding, querying and clearing a span.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Moq;
using SyvoRix.VS10X.CS10Support;
using Xunit;

namespace SyvoRix.VS10X.SuperCopyPaste.Tests
{
    public class MarkerSpansProviderTests
    {
        private Mock<ITextBuffer> _buffer = new Mock<ITextBuffer>();

        private Mock<ITextSnapshot> _snapshot = new Mock<ITextSnapshot>();

        private Mock<ITextView> _view = new Mock<ITextView>();

        public MarkerSpansProviderTests()
        {
            this._snapshot.Setup(snapshot => snapshot.Length).Returns(100);
            this._snapshot.Setup(snapshot => snapshot.TextBuffer).Returns(this._buffer.Object);
            this._buffer.Setup(buffer => buffer.CurrentSnapshot).Returns(this._snapshot.Object);
            this._view.Setup(view => view.TextBuffer).Returns(this._buffer.Object);
            // Moq evaluates this PropertyCollection once at setup, so every read of Properties
            // returns the same collection; the provider's one-tagger-per-view lookup depends on
            // that.
            this._view.Setup(view => view.Properties).Returns(new PropertyCollection());
        }

        private MarkerSpansProvider CreateTagger(ITextBuffer buffer)
        {
            return (MarkerSpansProvider)new MarkerSpansTaggerProvider().CreateTagger<TextMarkerTag>(this._view.Object, buffer);
        }

        private List<ITagSpan<TextMarkerTag>> GetTags(MarkerSpansProvider tagger, int start, int length)
        {
            return tagger.GetTags(new NormalizedSnapshotSpanCollection(new SnapshotSpan(this._snapshot.Object, start, length))).ToList();
        }

        [Fact]
        public void TheProviderKeepsOneTaggerPerViewUnderTheSinksKey()
        {
            MarkerSpansProvider tagger = this.CreateTagger(this._buffer.Object);

            Assert.NotNull(tagger);
            Assert.Same(tagger, this._view.Object.Properties.GetProperty<MarkerSpansProvider>("MarkerSpansProvider92"));
            Assert.Same(tagger, this.CreateTagger(this._buffer.Object));
            // A buffer other than the view's own gets no tagger.
            Assert.Null(this.CreateTagger(new Mock<ITextBuffer>().Object));
        }

        [Fact]
        public void AnAddedSpanIsTaggedWhereAskedUntilCleared()
        {
            MarkerSpansProvider tagger = this.CreateTagger(this._buffer.Object);
            List<SnapshotSpan> changed = new List<SnapshotSpan>();
            tagger.TagsChanged += (sender, e) => changed.Add(e.Span);
            SnapshotSpan pasted = new SnapshotSpan(this._snapshot.Object, 10, 5);

            tagger.AddSnapshotSpan(MarkerKind.Marker9, pasted);

            Assert.Equal(new[] { pasted }, changed.ToArray());
            // The span starting at 10 with length 5 overlaps the query from 0 to 12, so it is the
            // single tag; the query from 40 to 50 misses it.
            Assert.Equal(pasted, this.GetTags(tagger, 0, 12).Single().Span);
            Assert.Empty(this.GetTags(tagger, 40, 10));

            tagger.Clear(MarkerKind.Marker9);

            // Clear raises TagsChanged once for the one stored span, bringing the count to 2, and
            // leaves nothing to tag anywhere in the 100-character snapshot.
            Assert.Equal(2, changed.Count);
            Assert.Empty(this.GetTags(tagger, 0, 100));
        }
    }
}
