/*
 * Stand-in for RimWorld's Scribe save system (Verse), which can't be had here: IExposable objects
 * are written to and read from XML files, one element per looked-up value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    /// <summary>
    /// Only two active modes exist in this stub; RimWorld also calls ExposeData in
    /// ResolvingCrossRefs and PostLoadInit passes after LoadingVars, and code that checks for those
    /// modes never runs here.
    /// </summary>
    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public enum LookMode { Value, Deep }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        private static XElement curNode;
        private static string savePath;

        public static void InitWriting(string path, string rootName)
        {
            savePath = path;
            curNode = new XElement(rootName);
            mode = LoadSaveMode.Saving;
        }

        public static void InitLoading(string path)
        {
            curNode = XDocument.Load(path).Root;
            mode = LoadSaveMode.LoadingVars;
        }

        /// <summary>Writes the file when saving, and ends either mode.</summary>
        public static void FinalizeWriting()
        {
            if (mode == LoadSaveMode.Saving)
                new XDocument(curNode.AncestorsAndSelf().Last()).Save(savePath);
            mode = LoadSaveMode.Inactive;
            curNode = null;
        }

        public static void FinalizeLoading() => FinalizeWriting();

        /// <summary>When loading, false where the save has no such node; the node is then not entered.</summary>
        public static bool EnterNode(string name)
        {
            if (mode == LoadSaveMode.Saving)
            {
                var child = new XElement(name);
                curNode.Add(child);
                curNode = child;
                return true;
            }

            var found = curNode?.Element(name);
            if (found == null)
                return false;
            curNode = found;
            return true;
        }

        public static void ExitNode() => curNode = curNode.Parent;

        internal static void WriteValue(string name, object value) => curNode.Add(new XElement(name, Convert.ToString(value, CultureInfo.InvariantCulture)));

        internal static string ReadValue(string name) => curNode.Element(name)?.Value;

        internal static T Parse<T>(string text)
        {
            if (typeof(T).IsEnum)
                return (T)Enum.Parse(typeof(T), text);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        internal static List<XElement> Children() => curNode.Elements("li").ToList();

        internal static void Enter(XElement node) => curNode = node;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // The value is always written in this stub, whereas RimWorld's Scribe_Values skips a
            // value equal to its default unless forceSave is set.
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.WriteValue(label, value);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                string text = Scribe.ReadValue(label);
                value = text == null ? defaultValue : Scribe.Parse<T>(text);
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>Saved as a keys list and a values list, each item an li node; a null dictionary is not written and a missing one loads as null.</summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (Scribe.mode == LoadSaveMode.Inactive || (Scribe.mode == LoadSaveMode.Saving && dict == null))
                return;

            if (!Scribe.EnterNode(label))
            {
                dict = null;
                return;
            }

            List<K> keys = dict?.Keys.ToList();
            List<V> values = dict?.Values.ToList();
            LookList(ref keys, "keys", keyLookMode);
            LookList(ref values, "values", valueLookMode);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                dict = new Dictionary<K, V>();
                for (int i = 0; i < keys.Count; i++)
                    dict[keys[i]] = values[i];
            }
            Scribe.ExitNode();
        }

        private static void LookList<T>(ref List<T> list, string label, LookMode lookMode)
        {
            Scribe.EnterNode(label);
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                foreach (T item in list)
                {
                    if (lookMode == LookMode.Value)
                        Scribe.WriteValue("li", item);
                    else if (Scribe.EnterNode("li"))
                    {
                        ((IExposable)item).ExposeData();
                        Scribe.ExitNode();
                    }
                }
            }
            else
            {
                list = new List<T>();
                foreach (XElement li in Scribe.Children())
                {
                    if (lookMode == LookMode.Value)
                    {
                        list.Add(Scribe.Parse<T>(li.Value));
                        continue;
                    }

                    T item = Activator.CreateInstance<T>();
                    Scribe.Enter(li);
                    ((IExposable)item).ExposeData();
                    Scribe.ExitNode();
                    list.Add(item);
                }
            }
            Scribe.ExitNode();
        }
    }
}
