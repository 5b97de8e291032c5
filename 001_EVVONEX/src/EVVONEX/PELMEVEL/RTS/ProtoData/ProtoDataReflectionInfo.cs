/*
 * Builds per-type metadata for proto data classes by reading their attributes through reflection.
 * Create returns null for any type that carries ProtoIgnoredAttribute or lacks
 * ProtoDataCategoryNameAttribute. Otherwise it records the caller's type index, the category name,
 * a hash of the full type name and any category aliases. The property setters are private, so
 * Create is the only way these values get filled in.
 */
namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Reflection;
   using EVVONEX.Core;

   /// <summary>
   /// Reflection info about a ProtoData type.
   /// </summary>
   public sealed class ProtoDataReflectionInfo
   {
      public ProtoDataReflectionInfo() { }

      public Type ProtoType { get; private set; }

      public int ProtoTypeIndex { get; private set; }

      public int NameHash { get; private set; }

      public string CategoryName { get; private set; }

      public bool UseBuildingUnitHack { get; private set; }

      public List<string> Aliases { get; private set; }

      public override string ToString()
      {
         return string.Format("{0} - {1}", this.ProtoType.Name, this.CategoryName);
      }

      /// <summary>
      /// A null result means the type is not registered as proto data. Callers must check for null,
      /// because ProtoType is set before the early returns but that instance is then thrown away.
      /// </summary>
      public static ProtoDataReflectionInfo Create(Type type, int typeIndex)
      {
         var info = new ProtoDataReflectionInfo();
         info.ProtoType = type;

         // The ignore check runs first, so an ignored type is rejected even when it also has a
         // category name. The inherit argument is false, so only attributes declared on the type
         // itself count, not those on its base classes.
         var ignoreAttr = type.GetCustomAttributes(typeof(ProtoIgnoredAttribute), false).FirstOrDefault();
         if (ignoreAttr != null)
         {
            return null;
         }

         var categoryAttr = type.GetCustomAttributes(typeof(ProtoDataCategoryNameAttribute), false).FirstOrDefault() as ProtoDataCategoryNameAttribute;
         if (categoryAttr == null)
         {
            return null;
         }

         info.ProtoTypeIndex = typeIndex;
         info.CategoryName = categoryAttr.Name;
         // The hash is taken from FullName, which includes the namespace, so two types with the
         // same short name in different namespaces give different inputs.
         info.NameHash = type.FullName.GetDeterministicHashCode();

         // Each ProtoDataCategoryAliasAttribute declared on the type adds its Name to Aliases.
         var categoryAliasArr = type.GetCustomAttributes(typeof(ProtoDataCategoryAliasAttribute), false) as ProtoDataCategoryAliasAttribute[];
         if (categoryAliasArr != null)
         {
            var aliases = info.Aliases = new List<string>(categoryAliasArr.Length);
            foreach (var categoryAlias in categoryAliasArr)
            {
               aliases.Add(categoryAlias.Name);
            }
         }

         return info;
      }
   }
}
