using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Microsoft.Extensions.Logging;

namespace VmbNET {
  /// <summary>
  /// A reflected object instance of a sub-class of "IFeature"
  ///   that's meant to be passed as an argument of its "Convert" method.
  /// Creates an object of the proper specified "IFeature.TypeValue" and
  ///   wraps it.
  /// </summary>
  internal class ReflectedFeature: ReflectedObject {

    /// <summary>
    /// The concrete system types, which are each a sub-class of
    ///   "Feature".
    /// </summary>
    private static readonly Dictionary<IFeature.TypeValue, Type> _featureTypeToSystemConcreteTypeMap =
      new Dictionary<IFeature.TypeValue, Type>{
        {IFeature.TypeValue.Float,  typeof(FloatFeature)},
        {IFeature.TypeValue.Enum,  typeof(EnumFeature)},
        {IFeature.TypeValue.Command,  typeof(CommandFeature)},
        {IFeature.TypeValue.Bool,  typeof(BoolFeature)},
        {IFeature.TypeValue.Int,  typeof(IntFeature)},
        {IFeature.TypeValue.Raw,  typeof(RawFeature)},
        {IFeature.TypeValue.String,  typeof(StringFeature)},
        {IFeature.TypeValue.Unknown,  typeof(Feature)},
        {IFeature.TypeValue.None,  typeof(Feature)}
      };

    /// <summary>
    /// Map to the relevant constructor of a concrete system type, which are
    ///   each a sub-class of "Feature".
    /// </summary>
    private static readonly Dictionary<IFeature.TypeValue, ConstructorInfo> _featureConstructorMap =
      _featureTypeToSystemConcreteTypeMap.ToDictionary(
        keyValuePair => keyValuePair.Key,
        keyValuePair => keyValuePair.Value.GetConstructor(
          BindingFlags.Instance | BindingFlags.Public,
          null,
          new Type[]{typeof(IVmbCAdapter), typeof(ILogger)},
          null
        )
      );

    /// <summary>
    /// Map to all available properties of a concrete system type as a
    ///   "PropertyInfo", which is each a sub-class of
    ///   "Feature".
    /// </summary>
    private static readonly Dictionary<IFeature.TypeValue, Dictionary<string, PropertyInfo>> _featureTypeToPropertiesMap =
      _featureTypeToSystemConcreteTypeMap.ToDictionary(
        keyValuePair => keyValuePair.Key,
        keyValuePair => keyValuePair.Value.GetProperties(
          BindingFlags.Instance | BindingFlags.Public
        ).ToDictionary(
          propertyInfo => propertyInfo.Name,
          propertyInfo => propertyInfo
        )
      );

    /// <summary>
    ///  Map to all available methods of a concrete system type as a
    ///   "MethodInfo", which is each a sub-class of "Feature".
    /// </summary>
    private static readonly Dictionary<IFeature.TypeValue, Dictionary<string, MethodInfo>> _featureTypeToMethodsMap =
      _featureTypeToSystemConcreteTypeMap.ToDictionary(
        keyValuePair => keyValuePair.Key,
        keyValuePair => keyValuePair.Value.GetMethods(
          BindingFlags.Instance | BindingFlags.Public
        ).ToDictionary(
          methodInfo => methodInfo.Name == "Run" ? methodInfo.GetParameters().Length == 0 ? "Run" : "TaskedRun" : methodInfo.Name,
          methodInfo => methodInfo
        )
      );

    /// <summary>
    /// The concrete system types that are themselves the actual system types
    ///   of "IFeature".
    /// </summary>
    private static readonly Dictionary<IFeature.TypeValue, Type> _featureTypeToSystemTypeMap =
      _featureTypeToSystemConcreteTypeMap.Select(
        keyValuePair => {
          // With several interfaces, the first one not named "IFeature" becomes the system type; a
          // type with a single interface maps to that one, and a type with none would throw at
          // index 0 while the static maps are built.
          var interfaces = keyValuePair.Value.GetInterfaces();
          // This map decides which types "Convert" hands back as the wrapped object itself, so it
          // must hold one entry for every key of the concrete type map.
          return new KeyValuePair<IFeature.TypeValue, Type>(
            keyValuePair.Key,
            interfaces.Length > 1 ? interfaces.FirstOrDefault(type => type.Name != "IFeature") : interfaces[0]
          );
        }
      ).ToDictionary(
        keyValuePair => keyValuePair.Key,
        keyValuePair => keyValuePair.Value
      );

    /// <summary>
    /// The relevant constructor of this reflected type, which is a sub-class
    ///   of "Feature".
    /// </summary>
    /// <param name="type">
    /// The reflected type of "IFeature".
    /// </param>
    public ReflectedFeature(IFeature.TypeValue type, IVmbCAdapter vmbCAdapter, ILogger logger) :
      base(
        _featureConstructorMap[type].Invoke(
          BindingFlags.Default,
          null,
          new object[]{vmbCAdapter, logger},
          null
        ),
        _featureTypeToSystemTypeMap[type],
        _featureTypeToPropertiesMap[type],
        _featureTypeToMethodsMap[type],
        logger
      ) {
    }

    /// <summary>
    /// Converts this reflected feature instance to an object that can be cast
    ///   to "Feature".
    /// </summary>
    /// <param name="type">
    /// The type to convert this reflected feature instance to.
    /// </param>
    /// <returns>
    /// If "type" is the same type as this reflected feature instance is, then
    ///   returns this instance. If "type" is "IFeature" or "Feature" type,
    ///   then returns this instance. Otherwise, "type" must match the "Value"
    ///   property type of this reflected feature instance and,
    ///   if so, it returns the value of that property.
    /// </returns>
    public override object Convert(System.Type type) {
      // Asking for the feature's own interface, "IFeature" or "Feature" returns the wrapped
      // feature object and not a copy or a value.
      if(type == _systemType || type == typeof(IFeature) || type == typeof(VmbNET.Feature)) {
        return _actualObject;
      } else {
        // Any other target type is read from "Value", so GetProperty throws a VmbNETException if
        // this feature type has no "Value" property or its type doesn't fit the requested one.
        return GetProperty("Value", type);
      }
    }
  }
}
