/*
 * Rebuilds the nested blocks of a launchctl dump-state listing with a stack, then answers
 * per-service property lookups from it. Parse pushes one item per non-blank line: a name/value
 * pair, a named block opener, or a bare string. A closing '}' or ']' pops back to the nearest
 * opener, folds the popped items into a ParsedList or ParsedDictionary, and pushes that container
 * in their place. Only the outermost blocks left at the end are indexed by name, and the two
 * getters read string values from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zendedex.Agent.LocalSecurity.Mac
{
    internal class LaunchCtlDumpStateParser
    {
        /// <summary>
        /// Outermost blocks keyed by name. A name seen twice yields both blocks, with the later one
        /// in the dump first, because a Stack enumerates from its top.
        /// </summary>
        private ILookup<string, NamedItemContainer> _items;

        public LaunchCtlDumpStateParser(IEnumerable<string> dumpStateLines)
        {
            if (dumpStateLines == null)
                throw new ArgumentNullException(nameof(dumpStateLines));

            Parse(dumpStateLines);
        }

        public string GetProgramForService(string serviceName)
        {
            return GetPropertyForService(serviceName, "program");
        }

        public string GetSpawnTypeForService(string serviceName)
        {
            return GetPropertyForService(serviceName, "spawn type");
        }

        private string GetPropertyForService(string serviceName, string propertyName)
        {
            // A missing name gives an empty sequence, not an exception. So an unknown service
            // returns null, as does a service whose block parsed as a list.
            if (!(_items[serviceName].FirstOrDefault() is ParsedDictionary serviceProperties))
                return null;

            if (!serviceProperties.Items.TryGetValue(propertyName, out var propertyValue))
                return null;

            // Nested blocks are stored as container objects, so a property that is itself a block
            // also comes back as null.
            return propertyValue as string;
        }

        private void Parse(IEnumerable<string> dumpStateLines)
        {
            var tree = new Stack<ParsedItem>();

            foreach (var line in dumpStateLines)
            {
                string trimmedLine = line.Trim();
                if (trimmedLine.Length == 0)
                    continue;

                int equalsPos = trimmedLine.IndexOf('=');
                bool startsContainer = trimmedLine[trimmedLine.Length - 1] == '{' || trimmedLine[trimmedLine.Length - 1] == '[';

                if (equalsPos > 0)
                {
                    // Cuts one character before '=', assuming 'name = value' spacing, then strips
                    // quotes. For 'program = /bin/x', '=' is at 8, so the name is the first 7
                    // characters, 'program'.
                    string propertyName = trimmedLine.Substring(0, equalsPos - 1).Trim(' ', '\t', '\r', '\n', '"');
                    if (!startsContainer)
                    {
                        // A leading '>' is trimmed too, so a '=>' separator leaves only the value.
                        tree.Push(
                            new NameValueItem
                            {
                                Name = propertyName,
                                Value = trimmedLine.Substring(equalsPos + 1).TrimStart(' ', '\t', '\r', '\n', '"', '>')
                            });
                    }
                    else
                    {
                        tree.Push(
                            new ObjectStart
                            {
                                Name = propertyName
                            });
                    }
                }
                else if (trimmedLine[trimmedLine.Length - 1] == '}' || trimmedLine[trimmedLine.Length - 1] == ']')
                {
                    // Parse objects
                    NamedItemContainer container = null;
                    // Unwinds to the nearest opener. The children come off in reverse order, so a
                    // ParsedList holds its strings last line first.
                    while (tree.Count > 0)
                    {
                        var item = tree.Pop();
                        if (item is ObjectStart objectStart)
                        {
                            if (container != null)
                            {
                                container.Name = objectStart.Name;
                            }
                            else
                            {
                                // An empty block becomes an empty ParsedDictionary that still
                                // carries its name.
                                container = new ParsedDictionary { Name = objectStart.Name };
                            }
                            break;
                        }

                        if (container == null)
                        {
                            // The item nearest the closing bracket picks the container type: a
                            // bare string makes a list, anything else a dictionary.
                            if (item is StringItem)
                            {
                                container = new ParsedList();
                            }
                            else
                            {
                                container = new ParsedDictionary();
                            }
                        }

                        container.Add(item);
                    }
                    // If the stack held no opener, the block stays unnamed. A closer on an empty
                    // stack pushes null, which the final filter drops.
                    tree.Push(container);
                }
                else
                {
                    tree.Push(
                        new StringItem
                        {
                            Value = trimmedLine.Trim(' ', '\t', '\r', '\n', '"')
                        });
                }
            }

            // Nested blocks were already popped into their parents, so only top-level containers
            // remain here.
            _items = tree
                .Where(item => item is NamedItemContainer)
                .Cast<NamedItemContainer>()
                .ToLookup(item => item.Name);
        }
    }

    abstract class ParsedItem
    {
    }

    abstract class NamedItem : ParsedItem
    {
        public string Name { get; set; }
    }

    abstract class NamedItemContainer : NamedItem
    {
        public abstract void Add(ParsedItem item);
    }

    class StringItem : ParsedItem
    {
        public string Value { get; set; }
    }

    class NameValueItem : NamedItem
    {
        public string Value { get; set; }
    }

    class ObjectStart : NamedItem
    {
    }

    class ParsedList : NamedItemContainer
    {
        private readonly List<string> _items = new List<string>();

        public IList<string> Items => _items;

        public override void Add(ParsedItem item)
        {
            switch (item)
            {
                case StringItem stringItem:
                    _items.Add(stringItem.Value);
                    break;

                // In a list, a name/value line keeps both halves as one 'name=value' string, and
                // nested containers are dropped.
                case NameValueItem nameValueItem:
                    _items.Add(nameValueItem.Name + "=" + nameValueItem.Value);
                    break;
            }
        }
    }

    class ParsedDictionary : NamedItemContainer
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public IDictionary<string, object> Items => _items;

        public override void Add(ParsedItem item)
        {
            // Bare strings have no key and are ignored. Nested containers are stored as objects
            // under their name.
            if (!(item is NamedItem namedItem))
                return;
            if (!(item is NameValueItem nameValueItem))
            {
                _items[namedItem.Name] = namedItem;
            }
            else
            {
                // A name that appears twice in one block keeps the value of its first line, as
                // the children are added in reverse.
                _items[nameValueItem.Name] = nameValueItem.Value;
            }
        }
    }
}
