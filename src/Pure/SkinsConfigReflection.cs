/*
 * Reads static properties, static fields and instance properties by name through reflection, and
 * reports a ReflectionReadStatus with a readable detail instead of throwing. Each reader follows
 * the same steps: check the declaring type (and the instance), look up the member with public and
 * non-public flags, read it, and sort the outcome into Ok, ValueNull, MemberNotFound or Threw. The
 * out value is null on every path except Ok.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace JalvaTor.SentrySkinCompat.Pure
{
    public static class SkinsConfigReflection
    {
        /// <summary>
        /// The static sets include NonPublic, so private members are found too. The flags are
        /// printed in the not-found detail as "Static, Public, NonPublic".
        /// </summary>
        public const BindingFlags StaticMemberFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public const BindingFlags StaticFieldFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public const BindingFlags InstanceMemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        public const BindingFlags PublicOnlyStaticFlags = BindingFlags.Static | BindingFlags.Public;
        public const BindingFlags PublicOnlyInstanceFlags = BindingFlags.Instance | BindingFlags.Public;

        public static ReflectionReadStatus TryReadStaticProperty(Type? declaringType, string propertyName, out object? value, out string detail)
        {
            // Clearing value first makes every early return leave it null.
            value = null;
            if (declaringType is null)
            {
                detail = "declaring type unavailable";
                return ReflectionReadStatus.DeclaringTypeUnavailable;
            }

            PropertyInfo? property = declaringType.GetProperty(propertyName, StaticMemberFlags);
            if (property is null)
            {
                detail = "property '" + propertyName + "' not found on " + declaringType.FullName + " with " + StaticMemberFlags;
                return ReflectionReadStatus.MemberNotFound;
            }

            // nonPublic: true allows a private getter. A property with no getter at all is
            // reported as MemberNotFound, not as a separate status.
            MethodInfo? getMethod = property.GetGetMethod(nonPublic: true);
            if (getMethod is null)
            {
                detail = "property '" + propertyName + "' on " + declaringType.FullName + " has no getter";
                return ReflectionReadStatus.MemberNotFound;
            }

            try
            {
                // The target is null because the getter is static.
                object? result = getMethod.Invoke(null, null);
                // A null result is reported as ValueNull, not as a failure, so a caller can tell a
                // member that exists but holds nothing from one that could not be read.
                if (result is null)
                {
                    detail = declaringType.FullName + "." + propertyName + " returned null";
                    return ReflectionReadStatus.ValueNull;
                }
                value = result;
                detail = "ok";
                return ReflectionReadStatus.Ok;
            }
            catch (Exception ex)
            {
                // Invoke wraps an exception thrown by the getter in TargetInvocationException, so
                // the inner exception's type and message are reported when present. For example, a
                // getter throwing InvalidOperationException("not ready") gives "... threw
                // InvalidOperationException: not ready".
                detail = declaringType.FullName + "." + propertyName + " threw " + (ex.InnerException?.GetType().Name ?? ex.GetType().Name) +
                    ": " + (ex.InnerException?.Message ?? ex.Message);
                return ReflectionReadStatus.Threw;
            }
        }

        public static ReflectionReadStatus TryReadStaticField(Type? declaringType, string fieldName, out object? value, out string detail)
        {
            value = null;
            if (declaringType is null)
            {
                detail = "declaring type unavailable";
                return ReflectionReadStatus.DeclaringTypeUnavailable;
            }

            // Fields have no getter step, so this path has one lookup fewer than the property
            // readers.
            FieldInfo? field = declaringType.GetField(fieldName, StaticFieldFlags);
            if (field is null)
            {
                detail = "field '" + fieldName + "' not found on " + declaringType.FullName + " with " + StaticFieldFlags;
                return ReflectionReadStatus.MemberNotFound;
            }

            try
            {
                // Reading a static field can run the type's static initializer. If that fails, the
                // InnerException branch below reports the initializer's own exception.
                object? result = field.GetValue(null);
                if (result is null)
                {
                    detail = declaringType.FullName + "." + fieldName + " is null";
                    return ReflectionReadStatus.ValueNull;
                }
                value = result;
                detail = "ok";
                return ReflectionReadStatus.Ok;
            }
            catch (Exception ex)
            {
                detail = declaringType.FullName + "." + fieldName + " threw " + (ex.InnerException?.GetType().Name ?? ex.GetType().Name) +
                    ": " + (ex.InnerException?.Message ?? ex.Message);
                return ReflectionReadStatus.Threw;
            }
        }

        public static ReflectionReadStatus TryReadInstanceProperty(object? instance, Type? declaringType, string propertyName, out object? value, out string detail)
        {
            value = null;
            if (declaringType is null)
            {
                detail = "declaring type unavailable";
                return ReflectionReadStatus.DeclaringTypeUnavailable;
            }
            // A null instance is reported as ValueNull, not as a distinct status. The check comes
            // before the lookup, so a misspelled property is not detected while the instance is
            // null.
            if (instance is null)
            {
                detail = "instance is null";
                return ReflectionReadStatus.ValueNull;
            }

            // The lookup uses declaringType, not instance.GetType(), so a property that exists
            // only on a more derived runtime type is reported as not found.
            PropertyInfo? property = declaringType.GetProperty(propertyName, InstanceMemberFlags);
            if (property is null)
            {
                detail = "property '" + propertyName + "' not found on " + declaringType.FullName + " with " + InstanceMemberFlags;
                return ReflectionReadStatus.MemberNotFound;
            }

            MethodInfo? getMethod = property.GetGetMethod(nonPublic: true);
            if (getMethod is null)
            {
                detail = "property '" + propertyName + "' on " + declaringType.FullName + " has no getter";
                return ReflectionReadStatus.MemberNotFound;
            }

            try
            {
                // The getter is invoked on the given instance. An instance whose type does not
                // match declaringType makes Invoke throw, and that lands in the Threw branch.
                object? result = getMethod.Invoke(instance, null);
                if (result is null)
                {
                    detail = declaringType.FullName + "." + propertyName + " returned null";
                    return ReflectionReadStatus.ValueNull;
                }
                value = result;
                detail = "ok";
                return ReflectionReadStatus.Ok;
            }
            catch (Exception ex)
            {
                detail = declaringType.FullName + "." + propertyName + " threw " + (ex.InnerException?.GetType().Name ?? ex.GetType().Name) +
                    ": " + (ex.InnerException?.Message ?? ex.Message);
                return ReflectionReadStatus.Threw;
            }
        }
    }
}
