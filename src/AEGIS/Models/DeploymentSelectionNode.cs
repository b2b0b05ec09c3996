/*
 * Keeps a tree of tri-state checkbox nodes, each carrying one entry's category, item, expected and
 * actual values. Checking a node pushes the value down to its selectable descendants. Every change
 * is then folded back upward, so a parent reads true, false or indeterminate from its children.
 * Programmatic writes go through SetCheckedInternal, so the IsChecked setter does not start
 * another cascade.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace AEGIS.Models;

public class DeploymentSelectionNode : ObservableObject
{
    private string _displayName = string.Empty;
    private string _category = string.Empty;
    private string _item = string.Empty;
    private string _expected = string.Empty;
    private string _actual = string.Empty;
    private string _message = string.Empty;
    private bool _isAlreadyPresent;
    private bool _isSelectable = true;
    private bool _isExpanded;
    private bool? _isChecked;
    /// <summary>
    /// Set only inside SetCheckedInternal. While it is true, HandleIsCheckedChanged returns at
    /// once, so a programmatic write never cascades.
    /// </summary>
    private bool _isUpdating = false;

    /// <summary>
    /// Assigned only by AddChild. RecalculateFromChildren climbs through it to the root.
    /// </summary>
    public DeploymentSelectionNode? Parent { get; private set; }

    public string DisplayName {
        get { return _displayName; }
        set { SetProperty(ref _displayName, value); }
    }

    public string Category {
        get { return _category; }
        set { SetProperty(ref _category, value); }
    }

    public string Item {
        get { return _item; }
        set { SetProperty(ref _item, value); }
    }

    public string Expected {
        get { return _expected; }
        set { SetProperty(ref _expected, value); }
    }

    public string Actual {
        get { return _actual; }
        set { SetProperty(ref _actual, value); }
    }

    public string Message {
        get { return _message; }
        set { SetProperty(ref _message, value); }
    }

    public bool IsAlreadyPresent {
        get { return _isAlreadyPresent; }
        set {
            if (SetProperty(ref _isAlreadyPresent, value)) {
                // ItemOpacity is computed from this flag, so bindings are told separately that it
                // changed.
                OnPropertyChanged(nameof(ItemOpacity));
            }
        }
    }

    public bool IsSelectable {
        get { return _isSelectable; }
        set { SetProperty(ref _isSelectable, value); }
    }

    public bool IsExpanded {
        get { return _isExpanded; }
        set { SetProperty(ref _isExpanded, value); }
    }

    public bool? IsChecked {
        get { return _isChecked; }
        set {
            if (SetProperty(ref _isChecked, value)) {
                // Runs only when the value really changed, because SetProperty returns false for
                // an equal value.
                HandleIsCheckedChanged(value);
            }
        }
    }

    public ObservableCollection<DeploymentSelectionNode> Children { get; } = new ObservableCollection<DeploymentSelectionNode>();

    public bool IsLeaf => Children.Count == 0;

    public double ItemOpacity => IsAlreadyPresent ? 0.55 : 1.0;

    public void AddChild(DeploymentSelectionNode child) {
        child.Parent = this;
        Children.Add(child);
        // Re-derives this node's state at once, so a child added with IsChecked still null leaves
        // this node indeterminate.
        RecalculateFromChildren();
    }

    private void HandleIsCheckedChanged(bool? value) {
        if (_isUpdating) {
            return;
        }

        // A toggle on a non-selectable leaf is undone by writing IsAlreadyPresent back through the
        // guarded path, and the parent is not recalculated.
        if (!IsSelectable && IsLeaf) {
            SetCheckedInternal(IsAlreadyPresent);
            return;
        }

        if (Children.Count > 0) {
            // The indeterminate value is treated as unchecked, so moving this node to null clears
            // its selectable children.
            bool newValue = value ?? false;
            foreach (DeploymentSelectionNode child in Children) {
                if (child.IsSelectable) {
                    child.SetCheckedInternal(newValue);
                    // Each child's PropagateToChildren ends in a recalculation that climbs back
                    // here. Checking this node when it has one selectable child and one
                    // non-selectable unchecked child therefore leaves it indeterminate.
                    child.PropagateToChildren(newValue);
                }
            }
        }

        Parent?.RecalculateFromChildren();
    }

    public void PropagateToChildren(bool value) {
        foreach (DeploymentSelectionNode child in Children) {
            if (child.IsSelectable) {
                child.SetCheckedInternal(value);
                child.PropagateToChildren(value);
            }
        }
        RecalculateFromChildren();
    }

    public void RecalculateFromChildren() {
        // A leaf has no state to derive, so it only forwards the request upward.
        if (Children.Count == 0) {
            Parent?.RecalculateFromChildren();
            return;
        }

        bool hasChecked = false;
        bool hasUnchecked = false;

        foreach (DeploymentSelectionNode child in Children) {
            if (child.IsChecked == true) {
                hasChecked = true;
            }
            else if (child.IsChecked == false) {
                hasUnchecked = true;
            }
            else {
                // An indeterminate child counts as both checked and unchecked, so any null child
                // makes this node null.
                hasChecked = true;
                hasUnchecked = true;
            }
        }

        // For example, children true and false give null, all true give true, and all false give
        // false.
        bool? newState = null;
        if (!hasChecked) {
            newState = false;
        }
        else if (!hasUnchecked) {
            newState = true;
        }

        SetCheckedInternal(newState);
        Parent?.RecalculateFromChildren();
    }

    public void SetCheckedInternal(bool? value) {
        // The flag is cleared right after the assignment, so only this node's setter is
        // suppressed. Nodes reached by recursion use their own flags.
        _isUpdating = true;
        IsChecked = value;
        _isUpdating = false;
    }
}
