using System;
using System.Globalization;
using System.Reflection;

/// <summary>
/// Binder that accepts only exact types. Given generic arguments, it matches only generic
/// definitions of the same arity and closes them over those arguments. SelectMethod also requires
/// the return type to equal the type passed in.
/// </summary>
internal sealed class ReflectionBinder
    : System.Reflection.Binder
{
    private Type mType;
    private Type[] mTypes;
    private bool mHasTypes;
    public ReflectionBinder(Type type)
    {
        mType = type;
    }
    public ReflectionBinder(
        Type type,
        Type[] types)
    {
        mType = type;
        mTypes = types;
        // A null or empty array means only non-generic members can match.
        mHasTypes = mTypes != null && mTypes.Length > 0;
    }
    public override FieldInfo BindToField(
        BindingFlags bindingAttr, FieldInfo[] match, object value, CultureInfo culture)
    {
        for (int i = 0; i < match.Length; ++i)
        {
            FieldInfo m = match[i];
            // A null value matches a reference or Nullable field. Otherwise the runtime type must
            // be identical, with no base types or widening.
            if (value == null ? !m.FieldType.IsValueType || Nullable.GetUnderlyingType(m.FieldType) != null : m.FieldType.Equals(value.GetType()))
            {
                return m;
            }
        }
        return null;
    }
    public override MethodBase BindToMethod(
        BindingFlags bindingAttr, MethodBase[] match, ref object[] args,
        ParameterModifier[] modifiers, CultureInfo culture, string[] names, out object state)
    {
        state = null;
        for (int i = 0; i < match.Length; ++i)
        {
            MethodBase m = match[i];
            // Generic definitions are considered exactly when generic arguments were supplied.
            if (m.IsGenericMethodDefinition == mHasTypes)
            {
                if (mHasTypes)
                {
                    if (m.GetGenericArguments().Length != mTypes.Length)
                        continue;
                    m = ((MethodInfo) m).MakeGenericMethod(mTypes);
                }
                ParameterInfo[] parameters = m.GetParameters();
                if (ArgumentTypesMatch(parameters, args))
                    return m;
            }
        }
        return null;
    }
    /// <summary>
    /// Only InvalidCastException becomes null; format and overflow errors from Convert still
    /// propagate.
    /// </summary>
    public override object ChangeType(object value, Type type, CultureInfo culture)
    {
        try
        {
            return Convert.ChangeType(value, type);
        }
        catch (InvalidCastException)
        {
            return null;
        }
    }
    /// <summary>
    /// Nothing to undo, since BindToMethod never reorders args and its state is always null.
    /// </summary>
    public override void ReorderArgumentArray(ref object[] args, object state)
    {
    }
    public override MethodBase SelectMethod(BindingFlags bindingAttr, MethodBase[] match, Type[] types, ParameterModifier[] modifiers)
    {
        for (int i = 0; i < match.Length; ++i)
        {
            MethodBase m = match[i];
            if (mHasTypes)
            {
                if (!m.IsGenericMethodDefinition)
                    continue;
                Type[] genArgs = m.GetGenericArguments();
                if (mTypes.Length != genArgs.Length)
                    continue;
            }
            else if (m.IsGenericMethodDefinition)
            {
                continue;
            }
            if (m is MethodInfo)
            {
                MethodInfo mi = (MethodInfo) m;
                if (mHasTypes)
                {
                    mi = mi.MakeGenericMethod(mTypes);
                    m = mi;
                }
                // Constructors are not MethodInfo, so they skip this return-type check.
                if (!mi.ReturnType.Equals(mType))
                    continue;
            }
            ParameterInfo[] parameters = m.GetParameters();
            if (TypesMatch(parameters, types))
                return m;
        }
        return null;
    }
    public override PropertyInfo SelectProperty(BindingFlags bindingAttr, PropertyInfo[] match, Type returnType,
        Type[] indexes, ParameterModifier[] modifiers)
    {
        for (int i = 0; i < match.Length; ++i)
        {
            PropertyInfo p = match[i];
            if (p.PropertyType.Equals(returnType))
            {
                if (TypesMatch(p.GetIndexParameters(), indexes))
                    return p;
            }
        }
        return null;
    }
    private bool ArgumentTypesMatch(ParameterInfo[] parameters, object[] args)
    {
        if (parameters.Length != args.Length)
            return false;
        for (int i = 0; i < parameters.Length; ++i)
        {
            Type type = parameters[i].ParameterType;
            // Same rule as BindToField: a null argument needs a reference or Nullable parameter,
            // and otherwise types must be identical.
            if (args[i] == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.Equals(args[i].GetType()))
                return false;
        }
        return true;
    }
    private static bool TypesMatch(ParameterInfo[] parameters, Type[] types)
    {
        if (parameters.Length != types.Length)
            return false;
        for (int i = 0; i < parameters.Length; ++i)
        {
            if (!parameters[i].ParameterType.Equals(types[i]))
                return false;
        }
        return true;
    }
}
