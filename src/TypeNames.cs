/*
 * Builds names for pointer and by-reference types by wrapping another type reference and adding a
 * marker to its name: "*" for pointers, "&" for by-ref. The full name puts a comma and the
 * assembly name after the marked name. It also declares a plain field holder and a base class that
 * keeps a settable, overridable name.
 */
using System;

internal sealed class PointerTypeName
    : WrappedTypeReference
{
    public PointerTypeName(TypeReference context)
        : base(context)
    {
    }
    public override int Kind
    {
        get { return 2; }
    }
    public override string Name
    {
        get { return base.Name + "*"; }
    }
    public override string FullName
    {
        // Adds the marker to base.Name itself, so a wrapped name Int32 gives "Int32*, " and then
        // the assembly name.
        get { return base.Name + "*, " + Assembly.AssemblyName; }
    }
}

internal sealed class ByRefTypeName
    : WrappedTypeReference
{
    public ByRefTypeName(TypeReference context)
        : base(context)
    {
    }
    public override int Kind
    {
        get { return 4; }
    }
    public override string Name
    {
        get { return base.Name + "&"; }
    }
    public override string FullName
    {
        get { return base.Name + "&, " + Assembly.AssemblyName; }
    }
}

internal class TypeNameState
{
    public int Offset;
    public int Size;
    public int Depth;
    public int Flags;
    public int Index;
    public TypeReference ElementType;
    public int Count;
    public TypeNameState()
    {
    }
}

internal class TypeNameBase
{
    private string mName;
    public TypeReference DeclaringType;
    /// <summary>
    /// Virtual, so derived types can build the name from mName.
    /// </summary>
    public virtual string Name
    {
        get { return mName; }
        set { mName = value; }
    }
    public TypeNameBase(string name)
    {
        mName = name;
    }
}
