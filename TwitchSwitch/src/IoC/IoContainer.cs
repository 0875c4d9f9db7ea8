/*
 * Static registry that holds one instance per exact type. Register stores the object under
 * typeof(T) and replaces any earlier one. Get casts the object back, or throws when nothing was
 * registered for T. Setup registers the ApplicationViewModel.
 */
using System;
using System.Collections.Generic;
using Twitch_Switch.Files;
using Twitch_Switch.Promotions;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.IoC;

public static class IoContainer
{
    private static readonly Dictionary<Type, object> _instances = new();

    public static void Setup()
    {
        Register(new ViewModels.ApplicationViewModel());
    }

    public static void Register<T>(T instance) where T : notnull
        => _instances[typeof(T)] = instance!;

    internal static T Get<T>() where T : notnull
    {
        if (_instances.TryGetValue(typeof(T), out var obj))
            return (T)obj;

        throw new InvalidOperationException($"No registration for type {typeof(T).FullName}");
    }
}
