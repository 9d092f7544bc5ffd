// Stand-in for Revit's split buttons and combo boxes on the ribbon, kept in memory like the rest of
// the ribbon so the host can print them.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
        internal override RibbonItem Create() => new SplitButton(this);
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData data) : base(data, RibbonItemType.SplitButton) { }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }

    public class ComboBoxData : RibbonItemData
    {
        public ComboBoxData(string name) : base(name, "") { }
        internal override RibbonItem Create() => new ComboBox(this);
    }

    public class ComboBoxMemberData : RibbonItemData
    {
        public ComboBoxMemberData(string name, string text) : base(name, text) { }
        public string GroupName { get; set; }
        internal override RibbonItem Create() => new ComboBoxMember(this);
    }

    public class ComboBoxMember : RibbonItem
    {
        internal ComboBoxMember(ComboBoxMemberData data) : base(data, RibbonItemType.ComboBoxMember) { GroupName = data.GroupName; }
        public string GroupName { get; }
    }

    public class ComboBox : RibbonItem
    {
        private readonly List<ComboBoxMember> members = new List<ComboBoxMember>();
        private ComboBoxMember current;
        internal ComboBox(ComboBoxData data) : base(data, RibbonItemType.ComboBox) { }

        public event EventHandler<ComboBoxCurrentChangedEventArgs> CurrentChanged;

        public ComboBoxMember AddItem(ComboBoxMemberData data)
        {
            if (members.Any(m => m.Name == data.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A member named \"" + data.Name + "\" already exists in the combo box.");
            ComboBoxMember member = new ComboBoxMember(data);
            members.Add(member);
            if (current == null) current = member;
            return member;
        }
        public IList<ComboBoxMember> GetItems() => members.ToList();
        public ComboBoxMember Current
        {
            get => current;
            set
            {
                if (value == null || !members.Contains(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The member is not in this combo box.");
                ComboBoxMember old = current;
                current = value;
                if (old != value) CurrentChanged?.Invoke(this, new ComboBoxCurrentChangedEventArgs(old, value));
            }
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ComboBoxCurrentChangedEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs
    {
        internal ComboBoxCurrentChangedEventArgs(ComboBoxMember oldValue, ComboBoxMember newValue) { OldValue = oldValue; NewValue = newValue; }
        public ComboBoxMember OldValue { get; }
        public ComboBoxMember NewValue { get; }
    }
}
