/*
 * Keeps the child views of one parent GGView in step with the children of an Android ViewGroup.
 * Adding puts the child's native view into the ViewGroup, records it in the list, sets its
 * SuperView to the parent, registers it with the composite disposable and raises the parent's
 * SubViewAdded. The removal methods undo these steps. The WithoutDisposing variants take the child
 * out of the disposable set through RemoveWithoutDisposing. Index-based removal uses the same
 * index for the list and the ViewGroup, so the two must hold the same children in the same order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TORVITRO;

public class GGViewCollection : IList<GGView>, IDisposable
{
    /// <summary>
    /// Holds every child currently in the collection, so disposing the collection reaches them.
    /// </summary>
    private readonly GGCompositeDisposable Disposables = new GGCompositeDisposable();

    /// <summary>
    /// The GGView given to children as SuperView and told of every add and removal.
    /// </summary>
    private GGView                  _parent;
    /// <summary>
    /// The native container. It is typed as a ViewGroup, but the constructor takes only a
    /// FrameLayout.
    /// </summary>
    protected Android.Views.ViewGroup _owner;
    protected List<GGView>          _collection;
    
    /// <summary>
    /// Disposes the registered children only; the list and the native views are left in place.
    /// </summary>
    public void Dispose()
    {
        this.Disposables.Dispose();
    }

    public GGViewCollection(GGView parent, Android.Widget.FrameLayout owner)
    {
        this._parent    = parent;
        this._owner     = owner;
        this._collection = new List<GGView>();
    }

    #region IList<GGView>

    public int IndexOf(GGView item)
    {
        return this._collection.IndexOf(item);
    }

    public virtual void Insert(Int32 index, GGView item)
    {
        // A child must have its native LayoutParameters set before it is inserted; the check is a
        // debug assertion.
        GGDebug.Assert(item.NativeView.LayoutParameters != null);

        // The native view goes in first. If AddView throws, the list, SuperView and events are
        // left unchanged.
        this._owner.AddView(item.NativeView, index, item.NativeView.LayoutParameters);
        this._collection.Insert(index, item);

        item.SuperView = this._parent;
        this.Disposables.Add(item);
        // Raised last, so handlers see the child already in the list with its SuperView set.
        this._parent.RaiseSubViewAdded(item);
    }

    public void RemoveAt(Int32 index)
    {
        // The list indexer throws ArgumentOutOfRangeException for a bad index before the native
        // view is touched.
        var subview = this._collection[index];
        this._owner.RemoveViewAt(index);
        this._collection.RemoveAt(index);

        subview.SuperView = null;
        // Differs from RemoveAtWithoutDisposing only here, where Remove is called on the
        // disposable set.
        this.Disposables.Remove(subview);
        this._parent.RaiseSubViewRemoved(subview);
    }

    public void RemoveAtWithoutDisposing(Int32 index)
    {
        var subview = this._collection[index];
        this._owner.RemoveViewAt(index);
        this._collection.RemoveAt(index);

        subview.SuperView = null;
        // The same steps as RemoveAt, but the child is taken out of the set through
        // RemoveWithoutDisposing.
        this.Disposables.RemoveWithoutDisposing(subview);
        this._parent.RaiseSubViewRemoved(subview);
    }

    public GGView this[Int32 index]
    {
        get => this._collection[index];
        // Children cannot be replaced in place; use RemoveAt and then Insert.
        set => throw new NotSupportedException();
    }
    #endregion

    #region ICollection<GGView>

    //=========================================================================
    //=========================================================================
    public virtual void Add(GGView item)
    {
        GGDebug.Assert(item.NativeView.LayoutParameters != null);

        this._owner.AddView(item.NativeView, item.NativeView.LayoutParameters);
        this._collection.Add(item);

        item.SuperView = this._parent;
        this.Disposables.Add(item);
        this._parent.RaiseSubViewAdded(item);
    }
    //=========================================================================
    //=========================================================================
    public void AddRange(IEnumerable<GGView> items)
    {
        // Each item goes through Add, so each raises its own event. If one fails, the items before
        // it stay added.
        foreach (var it in items)
            this.Add(it);
    }

    public void AddRange(params GGView[] items)
    {
        // The cast picks the IEnumerable overload; without it the call would bind to this params
        // overload again.
        this.AddRange((IEnumerable<GGView>)items);
    }
    //=========================================================================
    //=========================================================================
    /// <summary>
    /// Clear this instance.
    /// </summary>
    //=========================================================================
    //=========================================================================
    public void Clear()
    {
        // A snapshot is taken first because the list is emptied before the loop. With children A
        // and B, Count is already 0 when the event for A is raised.
        var copy = this._collection.ToArray();
        this._collection.Clear();
        // The disposable set is cleared before the loop, in one call, not child by child.
        this.Disposables.Clear();
        foreach (var it in copy)
        {
            it.SuperView = null;

            // Native removal is queued through GGDirector.UIFactory.StartNew and its task is
            // passed to GGDebug.LogException, so the native view may leave the ViewGroup after
            // Clear has returned and after the removal event has been raised.
            GGDebug.LogException(GGDirector.UIFactory.StartNew(() => { this._owner.RemoveView(it.NativeView); }));

            this._parent.RaiseSubViewRemoved(it);
        }
    }
    //=========================================================================
    //=========================================================================
    /// <summary>
    /// Contains the specified item.
    /// </summary>
    /// <param name="item">Item.</param>
    //=========================================================================
    //=========================================================================
    public bool Contains(GGView item)
    {
        // Uses the list's equality test, so this is true only for an item held by the collection.
        return this._collection.Contains(item);
    }
    //=========================================================================
    //=========================================================================
    /// <summary>
    /// Copies to.
    /// </summary>
    /// <param name="array">Array.</param>
    /// <param name="arrayIndex">Array index.</param>
    //=========================================================================
    //=========================================================================
    public void CopyTo(GGView[] array, Int32 arrayIndex)
    {
        this._collection.CopyTo(array, arrayIndex);
    }
    //=========================================================================
    //=========================================================================
    /// <summary>
    /// Remove the specified item.
    /// </summary>
    /// <returns>The remove.</returns>
    /// <param name="item">Item.</param>
    //=========================================================================
    //=========================================================================
    public virtual bool Remove(GGView item)
    {
        // The native removal, SuperView reset, disposable removal and event all run even when the
        // item is not in the list. In that case only the result shows it, as false.
        this._owner.RemoveView(item.NativeView);
        item.SuperView = null;
        this.Disposables.Remove(item);
        var result = this._collection.Remove(item);
        this._parent.RaiseSubViewRemoved(item);
        return result;
    }

    public virtual bool RemoveWithoutDisposing(GGView item)
    {
        // Same steps as Remove, except the disposable set drops the item through
        // RemoveWithoutDisposing.
        this._owner.RemoveView(item.NativeView);
        item.SuperView = null;
        this.Disposables.RemoveWithoutDisposing(item);
        var result = this._collection.Remove(item);
        this._parent.RaiseSubViewRemoved(item);
        return result;
    }

    //=========================================================================
    //=========================================================================
    /// <summary>
    /// Gets the count.
    /// </summary>
    /// <value>The count.</value>
    //=========================================================================
    //=========================================================================
    public Int32 Count
    {
        get { return this._collection.Count; }
    }
    //=========================================================================
    //=========================================================================
    /// <summary>
    /// Gets a value indicating whether this instance is read only.
    /// </summary>
    /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
    //=========================================================================
    //=========================================================================
    public bool IsReadOnly
    {
        // Always false, so ICollection callers may add and remove.
        get { return false; }
    }
    //=========================================================================
    //=========================================================================
    /// <summary>
    /// Gets the enumerator.
    /// </summary>
    /// <returns>The enumerator.</returns>
    //=========================================================================
    //=========================================================================
    public IEnumerator<GGView> GetEnumerator()
    {
        // This enumerates the inner list, so adding or removing during a foreach throws
        // InvalidOperationException. Clear avoids this by looping over a copy.
        return this._collection.GetEnumerator();
    }
    //=========================================================================
    //=========================================================================
    /// <summary>
    /// Gets the enumerator.
    /// </summary>
    /// <returns>The enumerator.</returns>
    //=========================================================================
    //=========================================================================
    IEnumerator IEnumerable.GetEnumerator()
    {
        return this._collection.GetEnumerator();
    }
    #endregion
}
