using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace GALMEZA.Hardware.StateMachine
{
    /// <summary>
    /// Static cache of one signal file shared by the whole process. Loading a file replaces the
    /// entries of the one before, and later saves go to the last file loaded.
    /// </summary>
    public static class SMhelper
    {
        private static readonly Dictionary<int, String> _helperDictionary = new Dictionary<int, String>();
        private static XElement sigElement;
        private static bool fileLoaded = false;
        static string filename = "";

        /// <summary>
        /// Each child of the root needs a hex "key" attribute and a "value" attribute. A missing
        /// attribute, bad hex or a repeated key throws partway through the file, leaving the
        /// entries read before it in the dictionary.
        /// </summary>
        public static void GetSignals(string filename)
        {
            bool signalsloaded = true;
            sigElement = XElement.Load(filename);
            _helperDictionary.Clear();
            if (signalsloaded)
            {
                SMhelper.filename = filename;
                fileLoaded = true;
                if (!sigElement.IsEmpty)  //this will allow any activity if the file was loaded with differents Keys and Values.
                {
                    foreach (XElement e in sigElement.Elements())   //this will read the Xml nodes (childs of Signals) and save them in the dictionary.
                    {
                        // Keys are parsed as 16-bit signed hex, so values above 7FFF throw an
                        // overflow exception.
                        _helperDictionary.Add(Convert.ToInt16(e.Attribute("key").Value, 16), e.Attribute("value").Value);
                    }
                }
                else
                {
                    Console.WriteLine("Empty File.\n");
                }
            }
        }

        /// <summary>
        /// Returns null when no file has been loaded and an empty string when the key is missing.
        /// </summary>
        public static string GetValue(int key)   //this method allows to get the Value from the dictionary element, using its Key.
        {
            bool exists = false;
            if (fileLoaded)
            {
                foreach (int i in _helperDictionary.Keys)   //checks if the key is in the dictionary.
                {
                    if (i == key)
                    {
                        exists = true;
                    }
                }
                if (exists)
                {
                    return _helperDictionary[key];
                }
                else
                {
                    Console.WriteLine("Key not found in dictionary.");
                    return String.Empty;
                }

            }
            else
            {
                Console.WriteLine("Any Xml file has not been loaded on Dictionary yet.\n");
                return null;
            }
        }
        /// <summary>
        /// The same live dictionary is returned every time, so later Add and Remove calls show up
        /// in callers such as SignalDict.
        /// </summary>
        public static IReadOnlyDictionary<int, string> GetSignalsDictionary()
        {
            if (!fileLoaded)
            {
                Console.WriteLine("Any Xml file has not been loaded on Dictionary yet.\n");
            }
            else if(_helperDictionary.Count == 0)
            {
                Console.WriteLine("Dictionary is empty.\n");
            }
            return _helperDictionary;
        }

        /// <summary>
        /// Nothing is added if either the key or the value already exists. The new element gets an
        /// id one higher than the last node after renumbering, for example 5 after ids 0 to 4, and
        /// its key is written as uppercase hex.
        /// </summary>
        public static void AddSignal(int key, string value)   //this method allows to add a element to the dictionary and its correspondent
                                                              //Node element to the Xml file, specifying Key & Value. 
        {
            bool exists = false;
            if (fileLoaded)
            {
                foreach (int i in _helperDictionary.Keys)   //checks if the key is already in the dictionary.
                {
                    if (i == key)
                    {
                        exists = true;
                    }
                }
                foreach (string s in _helperDictionary.Values)   //checks if the value is already in the dictionary.
                {
                    if (s == value)
                    {
                        exists = true;
                    }
                }
                if (!exists)   //this will allow any activity if it not exists in the dictionary.
                {
                    // Renumbering first makes the last node hold the highest id, so the next id
                    // continues the sequence.
                    OrderById();
                    var lastChild = (XElement)sigElement.LastNode;  //assigns to a variable the last node child, to get its value and
                                                                    //assign the value to new element.

                    XElement newElement = new XElement("signal",   // this create the new node element that will be added to the Xml file.
                        new XAttribute("id", lastChild == null ? "0" : Convert.ToString((Convert.ToInt16(lastChild.Attribute("id").Value) + 1))),   //if the last child is null, value will be "0"
                        new XAttribute("key", Convert.ToString(key, 16).ToUpper()),
                        new XAttribute("value", value));

                    sigElement.Add(newElement);   //add the new element to the Xml.
                    // The file is saved before the dictionary is changed, so a failed save leaves
                    // the dictionary without the new entry.
                    sigElement.Save(filename);

                    _helperDictionary.Add(key, value);   //add the new element to the dictionary.
                    Console.WriteLine("Signal added.");
                }
                else
                {
                    Console.WriteLine("\nThere's already an element that contains this key or value.");
                }
            }
            else
            {
                Console.WriteLine("Any Xml file has not been loaded on Dictionary yet.\n");
            }
        }

        public static void RemoveSignal(int key)   //this method allows to remove a element from the dictionary and its correspondent
                                                   //Node element from the Xml file, specifying the Key.
        {
            bool exists = false;
            if (fileLoaded)
            {
                foreach (int i in _helperDictionary.Keys)
                {
                    if (i == key)
                    {
                        exists = true;
                    }
                }
                if (exists)
                {
                    _helperDictionary.Remove(key);  //removes element from the dictionary
                    // The XML is matched by parsing each key as hex, so one malformed key
                    // attribute throws after the dictionary entry is already removed.
                    sigElement.Descendants("signal").Where(item => Convert.ToInt16(item.Attribute("key").Value, 16) == key).Remove();   //removes element from the Xml
                    Console.WriteLine("Signal removed.");
                    // The file is only written by OrderById, which saves the removal together with
                    // the renumbered ids.
                    OrderById();
                }
                else
                {
                    Console.WriteLine("Signal not found.");
                }
            }
            else
            {
                Console.WriteLine("Any Xml file has not been loaded on Dictionary yet.\n");
            }
        }

        public static void RemoveSignal(string value)   //this method allows to remove a element from the dictionary and its correspondent
                                                        //Node element from the Xml file, specifying the Value.
        {
            bool exists = false;
            if (fileLoaded)
            {
                foreach (string s in _helperDictionary.Values)
                {
                    if (s == value)
                    {
                        exists = true;
                    }
                }
                if (exists)
                {
                    //Key is in the dictionary, so we have to assign its index value to an iEnumerable variable, to let us remove that value from the dictionary.
                    IEnumerable<int> KeyInDictionary = from p in _helperDictionary where p.Value == value select p.Key;
                    // Only the first key with this value leaves the dictionary, but every XML
                    // element holding the value is removed.
                    _helperDictionary.Remove(KeyInDictionary.First());  //removes element from the dictionary.
                    sigElement.Descendants("signal").Where(item => item.Attribute("value").Value == value).Remove();   //removes element from the Xml.
                    Console.WriteLine("Signal removed.");
                    OrderById();
                }
                else
                {
                    Console.WriteLine("Signal not found.");
                }
            }
            else
            {
                Console.WriteLine("Any Xml file has not been loaded on Dictionary yet.\n");
            }
        }

        /// <summary>
        /// Renumbers the signal elements 0, 1, 2 and so on in their current id order (any without an
        /// id first), then saves. Non-signal children of the root are dropped by ReplaceAll.
        /// </summary>
        static void OrderById()
        {
            int idCount = 0;
            var ordereredElements = sigElement.Descendants("signal").OrderBy(item => (int?)item.Attribute("id"));
            foreach (var element in ordereredElements)
            {
                element.SetAttributeValue("id", idCount++);
            }
            sigElement.ReplaceAll(ordereredElements);
            sigElement.Save(filename);
        }
    }
}
