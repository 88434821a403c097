namespace PhotoBeamer.Controls.LongListSelector
{
    // Identifies the items within a LongListSelector and indicates whether they are items, a group header, group footer, 
    // list header, or list footer.
    public enum LongListSelectorItemType { Unknown, Item, GroupHeader, GroupFooter, ListHeader, ListFooter }
}
