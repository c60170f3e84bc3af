/*
 * Checks that a copy matches its origin member by member for NUnit tests. Compare reads each
 * public property and then each public field through reflection. List values go to CheckLists and
 * all other values go to CheckValues. Any failed assertion becomes a failure that names the
 * member.
 */
using System;
using System.Linq;
using System.Reflection;
using NUnit.Framework;
using UnityEngine;

namespace UnitTests {
    /// <summary>
    /// Compares two instances of the same class by comparing the values of their properties.
    /// </summary>
    /// <typeparam name="T">The type of the compared instances.</typeparam>
    public class InstanceComparer<T> {
        /// <summary>
        /// Names in ignoredFields are skipped for both properties and fields. A mismatch throws
        /// from an assertion, so the method never returns false; true means every checked member
        /// matched.
        /// </summary>
        public static bool Compare(T origin, T copy, params string[] ignoredFields) {
            Assert.IsNotNull(origin);
            Assert.IsNotNull(copy);
            PropertyInfo[] originPropertyInfos = origin.GetType().GetProperties();

            foreach (var originPropertyInfo in originPropertyInfos) {
                if (ignoredFields.Contains(originPropertyInfo.Name)) { continue; }
                if (Attribute.IsDefined(originPropertyInfo, typeof(NonSerializedAttribute))) { continue; }
                if (Attribute.IsDefined(originPropertyInfo, typeof(ObsoleteAttribute))) { continue; }

                try {
                    object originValue = originPropertyInfo.GetValue(origin);
                    // The copy is read with the origin's PropertyInfo, so the members compared
                    // come from the origin's runtime type.
                    object copyValue = originPropertyInfo.GetValue(copy);
                    if (CheckLists(originValue, copyValue)) { continue; }
                    CheckValues(originValue, copyValue);
                } catch (Exception e) {
                    Assert.Fail($"Equality test failed for property '{originPropertyInfo.Name}': {e}");
                }
            }

            FieldInfo[] fieldInfos = origin.GetType().GetFields();
            foreach (var fieldInfo in fieldInfos) {
                if (ignoredFields.Contains(fieldInfo.Name)) { continue; }
                if (fieldInfo.IsNotSerialized) { continue; }

                try {
                    object originValue = fieldInfo.GetValue(origin);
                    object copyValue = fieldInfo.GetValue(copy);
                    // Only the origin's value is tested, so a MonoBehaviour-valued field is
                    // skipped whatever the copy holds.
                    if (originValue is MonoBehaviour) { continue; }
                    if (CheckLists(originValue, copyValue)) { continue; }
                    CheckValues(originValue, copyValue);
                } catch (Exception e) {
                    Assert.Fail($"Equality test failed for field '{fieldInfo.Name}': {e}");
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false unless both values are IList, which leaves them to CheckValues. For two
        /// lists it asserts equal counts and compares elements pairwise, one level deep, so {1, 2}
        /// against {1} fails on count.
        /// </summary>
        private static bool CheckLists(object originValue, object copyValue) {
            if (!(originValue is System.Collections.IList originList)) { return false; }
            if (!(copyValue is System.Collections.IList copyList)) { return false; }

            Assert.AreEqual(originList.Count, copyList.Count);

            for (int i = 0; i < originList.Count; i++) {
                CheckValues(originList[i], copyList[i]);
            }

            return true;
        }

        /// <summary>
        /// Nodes match when EqualsByName holds, and Vehicles match when their runtime types are the
        /// same; any other pair goes to Assert.AreEqual.
        /// </summary>
        private static void CheckValues(object originValue, object copyValue) {
            if (originValue is Game.Railroad.Node originNode && copyValue is Game.Railroad.Node copyNode) {
                Assert.IsTrue(originNode.EqualsByName(copyNode));
                return;
            }

            if (originValue is Game.Train.Vehicle originVehicle && copyValue is Game.Train.Vehicle copyVehicle) {
                Assert.AreEqual(originVehicle.GetType(), copyVehicle.GetType());
                return;
            }

            Assert.AreEqual(originValue, copyValue);
        }
    }
}
