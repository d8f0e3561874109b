// Stand-in for the game's DataPool<T> and DataPoolRenderer<T> (Assembly-CSharp): id-keyed struct pools (slot 0 unused, element id == slot while alive).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

public class DataPool<T> where T : struct
{
    private static readonly FieldInfo IdField = typeof(T).GetField("id");

    public T[] buffer = new T[16];
    public int cursor = 1;
    public int count;
    private readonly Stack<int> _free = new Stack<int>();

    public ref T Add()
    {
        int id = AddId();
        return ref buffer[id];
    }

    protected int AddId()
    {
        int id;
        if (_free.Count > 0) id = _free.Pop();
        else
        {
            if (cursor >= buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
            id = cursor++;
        }
        object boxed = default(T);
        if (IdField != null) IdField.SetValue(boxed, id);
        buffer[id] = (T)boxed;
        count++;
        return id;
    }

    public void Remove(int id)
    {
        if (id <= 0 || id >= cursor) return;
        if (IdField != null && (int)IdField.GetValue(buffer[id]) != id) return;
        buffer[id] = default(T);
        _free.Push(id);
        count--;
    }
}

public class DataPoolRenderer<T> : DataPool<T> where T : struct
{
    public struct ScopeLock : IDisposable
    {
        private readonly object _owner;
        public ScopeLock(object owner) { _owner = owner; Monitor.Enter(owner); }
        public void Dispose() { if (_owner != null) Monitor.Exit(_owner); }
    }

    public ScopeLock GetScopeLock()
    {
        return new ScopeLock(this);
    }

    public ScopeLock Add(out int id)
    {
        ScopeLock scope = new ScopeLock(this);
        id = AddId();
        return scope;
    }
}
