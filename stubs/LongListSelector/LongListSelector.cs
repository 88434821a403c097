// Replacement of the Windows Phone Toolkit's LongListSelector with a group view (no served
// package has it), with the members that PhotoChooser uses. A Windows Phone view: built for the
// phone, not here. The groups are shown as a list of header and item entries; tapping a header
// opens the group view, a list of the groups, and choosing one scrolls to it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PhotoBeamer.Controls.LongListSelector
{
    public class GroupViewOpenedEventArgs : EventArgs
    {
        public GroupViewOpenedEventArgs(ItemsControl itemsControl) { ItemsControl = itemsControl; }
        public ItemsControl ItemsControl { get; private set; }
    }

    public class GroupViewClosingEventArgs : CancelEventArgs
    {
        public GroupViewClosingEventArgs(ItemsControl itemsControl, object selectedGroup)
        {
            ItemsControl = itemsControl;
            SelectedGroup = selectedGroup;
        }
        public ItemsControl ItemsControl { get; private set; }
        public object SelectedGroup { get; private set; }
    }

    public class LongListSelector : ContentControl
    {
        private readonly ListBox m_List = new ListBox();
        private readonly ListBox m_GroupList = new ListBox();
        private readonly Popup m_GroupView = new Popup();
        private readonly List<object> m_Entries = new List<object>();
        private IEnumerable m_ItemsSource;

        public event EventHandler<GroupViewOpenedEventArgs> GroupViewOpened;
        public event EventHandler<GroupViewClosingEventArgs> GroupViewClosing;

        public DataTemplate ItemTemplate { get; set; }
        public DataTemplate GroupHeaderTemplate { get; set; }
        public DataTemplate GroupItemTemplate { get; set; }

        public LongListSelector()
        {
            Content = m_List;
            m_GroupView.Child = m_GroupList;
            m_List.SelectionChanged += (sender, e) =>
            {
                // A header opens the group view.
                if (m_List.SelectedItem is HeaderEntry) OpenGroupView();
                // Every tap is cleared at once, and this stub has no SelectedItem and no
                // SelectionChanged, unlike the Toolkit control, which keeps the tapped item as
                // SelectedItem and raises SelectionChanged.
                m_List.SelectedItem = null;
            };
            m_GroupList.SelectionChanged += (sender, e) =>
            {
                if (m_GroupList.SelectedItem == null) return;
                GroupViewClosingEventArgs args = new GroupViewClosingEventArgs(m_GroupList, m_GroupList.SelectedItem);
                if (GroupViewClosing != null) GroupViewClosing(this, args);
                if (!args.Cancel)
                {
                    ScrollToGroup(args.SelectedGroup);
                    CloseGroupView();
                }
            };
        }

        /// <summary>
        /// The groups: each one enumerates its items and is shown under its header.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return m_ItemsSource; }
            // The header and item templates are read only here, when ItemsSource is set, so a
            // template assigned afterwards is never applied in this stub; the Toolkit control
            // applies its templates whenever they are set.
            set
            {
                m_ItemsSource = value;
                m_Entries.Clear();
                List<ContentControl> shown = new List<ContentControl>();
                if (value != null)
                {
                    foreach (object group in value)
                    {
                        HeaderEntry header = new HeaderEntry { Content = group, ContentTemplate = GroupHeaderTemplate };
                        m_Entries.Add(group);
                        shown.Add(header);
                        foreach (object item in (IEnumerable)group)
                        {
                            m_Entries.Add(null);
                            shown.Add(new ContentControl { Content = item, ContentTemplate = ItemTemplate, HorizontalContentAlignment = HorizontalAlignment.Stretch });
                        }
                    }
                }
                m_List.ItemsSource = shown;
                m_GroupList.ItemTemplate = GroupItemTemplate;
                m_GroupList.ItemsSource = value;
            }
        }

        public void ScrollToGroup(object group)
        {
            int index = m_Entries.IndexOf(group);
            if (index >= 0)
            {
                m_List.UpdateLayout();
                m_List.ScrollIntoView(((IList)m_List.ItemsSource)[index]);
            }
        }

        public void CloseGroupView()
        {
            m_GroupView.IsOpen = false;
            m_GroupList.SelectedItem = null;
        }

        private void OpenGroupView()
        {
            m_GroupList.Width = Application.Current.Host.Content.ActualWidth;
            m_GroupList.Height = Application.Current.Host.Content.ActualHeight;
            m_GroupView.IsOpen = true;
            m_GroupList.UpdateLayout();
            if (GroupViewOpened != null) GroupViewOpened(this, new GroupViewOpenedEventArgs(m_GroupList));
        }

        private class HeaderEntry : ContentControl
        {
        }
    }
}
