using System;

/// <summary>A type named by the runtime's type-name model: its kind, name, full name and the assembly it is in.</summary>
internal abstract class TypeReference
{
    private readonly string mName;
    private readonly AssemblyNameReference mAssembly;

    protected TypeReference(string name, AssemblyNameReference assembly)
    {
        mName = name;
        mAssembly = assembly;
    }

    public abstract int Kind { get; }

    public virtual string Name
    {
        get { return mName; }
    }

    public virtual string FullName
    {
        // Example: Name "Foo" in assembly "Bar" gives "Foo, Bar". Assembly must not be null here.
        get { return mName + ", " + Assembly.AssemblyName; }
    }

    public AssemblyNameReference Assembly
    {
        get { return mAssembly; }
    }
}

/// <summary>A type made from another one (pointer, by-ref): it has the element type's name and assembly.</summary>
internal abstract class WrappedTypeReference : TypeReference
{
    private readonly TypeReference mElementType;

    /// <summary>
    /// The wrapper takes the element type's name and assembly unchanged, so Name and FullName match
    /// the element type unless overridden. context must not be null.
    /// </summary>
    protected WrappedTypeReference(TypeReference context)
        : base(context.Name, context.Assembly)
    {
        mElementType = context;
    }

    public TypeReference ElementType
    {
        get { return mElementType; }
    }
}

/// <summary>The assembly a TypeReference is in.</summary>
internal sealed class AssemblyNameReference
{
    public AssemblyNameReference(string assemblyName)
    {
        AssemblyName = assemblyName;
    }

    public string AssemblyName { get; private set; }
}
