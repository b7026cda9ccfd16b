/*
 * Keeps a copy history: the latest text in CurrentBuffer and up to nine earlier distinct texts in
 * a queue. The queue is mirrored into Items, numbered from 1 for the most recent. Each AddItem
 * call moves the previous current text into the history.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SyvoRix.VS10X.SuperCopyPaste
{
    class DataManager
    {
        #region Declare

        /// <summary>
        /// Limits the history queue, not counting CurrentBuffer, so at most ten texts are held in
        /// all.
        /// </summary>
        private const int _MAX_ITEMS = 9;

        private Queue<String> _buffers;

        public ObservableCollection<DataItem> Items { get; set; }

        public int ItemCount
        {
            get
            {
                return this._buffers.Count;
            }
        }

        public string CurrentBuffer { get; set; }

        public string CurrentDisplayBuffer { get; set; }

        #endregion

        #region Constructor

        public DataManager()
        {
            this.CurrentBuffer = String.Empty;
            this.CurrentDisplayBuffer = String.Empty;

            this._buffers = new Queue<String>();
            this.Items = new ObservableCollection<DataItem>();
        }

        #endregion

        #region Functions

        public void AddItem(string text)
        {
            if (text.Length == 0)
                return;
            // Empty text, or a repeat of the current text, changes nothing. Text must not be null,
            // since Length would throw.
            if (text.Equals(this.CurrentBuffer))
                return;

            // The first text only becomes current, because there is no previous text to archive
            // yet.
            if (this.CurrentBuffer.Length > 0)
            {
                // Sao chép nhiều lần cùng 1 nội dung

                List<String> list = this._buffers.ToList();
                // Removing a matching history entry keeps entries unique: with history [A, B] and
                // current C, adding A gives history [B, C] and current A.
                int index = list.IndexOf(text);
                if (index != -1)
                {
                    list.RemoveAt(index);
                    this._buffers = new Queue<string>(list);
                }

                if (this._buffers.Count == _MAX_ITEMS)
                {
                    // Xóa nội dung cũ nhất
                    this._buffers.Dequeue();
                }

                this._buffers.Enqueue(this.CurrentBuffer);

                this.Items.Clear();
                int i = 1;
                // Reverse yields the newest entry first, so the just-archived text gets Key 1;
                // queue [B, C] becomes items C=1, B=2.
                foreach (string bufferItem in this._buffers.Reverse())
                {
                    this.Items.Add(new DataItem(bufferItem, i++));
                }
            }

            this.CurrentBuffer = text;
            this.CurrentDisplayBuffer = Common.Support.BlockTrim(text);
        }

        #endregion
    }
}
