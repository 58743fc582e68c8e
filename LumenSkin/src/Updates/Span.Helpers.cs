/*
 * Provides low-level memory helpers and a fixed one-element list. UnsafeAccess reinterprets memory
 * at a value or reference as another element type, with no copy and no bounds checks.
 * SingleItemList exposes one item through the generic, read-only and non-generic list interfaces.
 * Reads accept only index 0, every mutator throws NotSupportedException, and equality uses T0's
 * default comparer.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Updates;

/// <summary>
/// length counts TTo elements, so the caller must ensure that buffer's storage spans length times
/// the size of TTo in bytes.
/// </summary>
internal sealed class UnsafeAccess{internal static ReadOnlySpan<TTo> AsReadOnlySpan<TFrom,TTo>(in TFrom buffer,int length)=>MemoryMarshal.CreateReadOnlySpan(in Unsafe.As<TFrom,TTo>(ref Unsafe.AsRef(in buffer)),length);
/// <summary>
/// index is measured in TTo units from source's address and is not checked against any bound.
/// </summary>
internal static ref TTo ElementRefAt<TFrom,TTo>(ref TFrom source,int index)=>ref Unsafe.Add(ref Unsafe.As<TFrom,TTo>(ref source),index);
}

sealed class SingleItemList<T0> : IList,IReadOnlyList<T0>,IList<T0>{
	readonly T0 single; public SingleItemList(T0 item){single=item;}
	IEnumerator IEnumerable.GetEnumerator(){return new SingleItemEnumerator(single);}
	int System.Collections.ICollection.Count{get{return 1;}}
	bool System.Collections.ICollection.IsSynchronized{get{return false;}}
	object System.Collections.ICollection.SyncRoot{get{return this;}}
	void System.Collections.ICollection.CopyTo(Array array,int index){array.SetValue(single,index);}
	object System.Collections.IList.this[int index]{get{if(index!=0) throw new IndexOutOfRangeException(); return single;}set{throw new NotSupportedException();}}
	bool System.Collections.IList.IsFixedSize{get{return true;}}
	bool System.Collections.IList.IsReadOnly{get{return true;}}
	int System.Collections.IList.Add(object value){throw new NotSupportedException();}
	void System.Collections.IList.Clear(){throw new NotSupportedException();}
	/// <summary>
	/// value is cast to T0 first, so an object of another type throws InvalidCastException rather
	/// than returning false.
	/// </summary>
	bool System.Collections.IList.Contains(object value){return EqualityComparer<T0>.Default.Equals(single,(T0)value);}
	int System.Collections.IList.IndexOf(object value){return EqualityComparer<T0>.Default.Equals(single,(T0)value)?0:-1;}
	void System.Collections.IList.Insert(int index,object value){throw new NotSupportedException();}
	void System.Collections.IList.Remove(object value){throw new NotSupportedException();}
	void System.Collections.IList.RemoveAt(int index){throw new NotSupportedException();}
	IEnumerator<T0> IEnumerable<T0>.GetEnumerator(){return new SingleItemEnumerator(single);}int IReadOnlyCollection<T0>.Count{get{return 1;}}T0 IReadOnlyList<T0>.this[int index]{get{if(index!=0) throw new IndexOutOfRangeException(); return single;}}int ICollection<T0>.Count{get{return 1;}}bool ICollection<T0>.IsReadOnly{get{return true;}}void ICollection<T0>.Add(T0 item){throw new NotSupportedException();}void ICollection<T0>.Clear(){throw new NotSupportedException();}bool ICollection<T0>.Contains(T0 item){return EqualityComparer<T0>.Default.Equals(single,item);}void ICollection<T0>.CopyTo(T0[] array,int arrayIndex){array[arrayIndex]=single;}bool ICollection<T0>.Remove(T0 item){throw new NotSupportedException();}T0 IList<T0>.this[int index]{get{if(index!=0) throw new IndexOutOfRangeException(); return single;}set{throw new NotSupportedException();}}int IList<T0>.IndexOf(T0 item){return EqualityComparer<T0>.Default.Equals(single,item)?0:-1;}void IList<T0>.Insert(int index,T0 item){throw new NotSupportedException();}void IList<T0>.RemoveAt(int index){throw new NotSupportedException();}
	/// <summary>
	/// Yields the item exactly once: the first MoveNext sets moved and returns true, and later
	/// calls return false until Reset clears the flag.
	/// </summary>
	private sealed class SingleItemEnumerator:IDisposable,IEnumerator,IEnumerator<T0>{readonly T0 current; bool moved; public SingleItemEnumerator(T0 item){current=item;}
	object IEnumerator.Current{get{ return current; }}T0 IEnumerator<T0>.Current{get{ return current; }}bool IEnumerator.MoveNext(){if(!moved) return moved=true;return false;}void IEnumerator.Reset(){moved=false;}void IDisposable.Dispose(){}}
}
