/*
 * Pairs a copied text with its list number and a display form shortened by
 * Common.Support.BlockTrim.
 */
namespace SyvoRix.VS10X.SuperCopyPaste
{
    class DataItem
    {
        public string Text { get; set; }

        public string DisplayText { get; set; }

        public int Key { get; set; }

        public DataItem(string text, int key)
        {
            this.Text = text;
            this.DisplayText = Common.Support.BlockTrim(text);
            this.Key = key;
        }
    }
}
