/*
 * Keeps key/value entries grouped by a parent id and looks them up by key or by parent, using
 * ordinal, case-sensitive string equality. KeyValue is one entry and adds number and bool
 * conversions of its text. Both types serialize through iStream: the list writes its count and
 * then each entry in order. Deserialize appends to any entries already present rather than
 * replacing them.
 */
using System;
using System.Collections.Generic;

namespace MeltaLio.Common.Functions
{
    public class KeyValueList : List<KeyValue>
    {
        public void Add(Int64 id, Int64 parent, string key, string val)
        {
            Add(new KeyValue(id, parent, key, val));
        }

        /// <summary>
        /// Overwrites every entry that matches both parent and key, so duplicates all get the new
        /// value. If none matches, it appends an entry with Id -1.
        /// </summary>
        public void Update(Int64 parent, string key, string val)
        {
            var found = false;
            foreach (var keyValue in this)
            {
                if (keyValue.ParentId == parent && keyValue.Key == key)
                {
                    keyValue.Value = val;
                    found = true;
                }
            }

            if (!found)
            {
                Add(new KeyValue(-1, parent, key, val));
            }
        }

        /// <summary>
        /// returns a new value if key is not found, guarantees return of KeyValue
        /// </summary>
        public KeyValue FindFirst(string key)
        {
            foreach (var keyValue in this)
            {
                if (keyValue.Key == key)
                {
                    return keyValue;
                }
            }
            // The fallback entry is not added to the list, so changing its Value does not alter
            // the list.
            return new KeyValue(-1, -1, key, "");
        }

        /// <summary>
        /// may return null
        /// </summary>
        public KeyValue FindFirstOrReturnNull(string key)
        {
            foreach (var keyValue in this)
            {
                if (keyValue.Key == key)
                {
                    return keyValue;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a new list that holds the same entry objects, so edits to them show up in this
        /// list.
        /// </summary>
        public List<KeyValue> FindAll(string key)
        {
            var found = new List<KeyValue>();
            foreach (var keyValue in this)
            {
                if (keyValue.Key == key)
                {
                    found.Add(keyValue);
                }
            }
            return found;
        }

        public List<KeyValue> FindAll(Int64 parentId)
        {
            var found = new List<KeyValue>();
            foreach (var keyValue in this)
            {
                if (keyValue.ParentId == parentId)
                {
                    found.Add(keyValue);
                }
            }
            return found;
        }


        public void Clear(string key)
        {
            // Matches are collected first because removing from the list inside its own foreach
            // throws InvalidOperationException.
            var remove = new List<KeyValue>();
            foreach (var keyValue in this)
            {
                if (keyValue.Key == key)
                {
                    remove.Add(keyValue);
                }
            }
            foreach (var keyValue in remove)
            {
                // KeyValue does not override Equals, so Remove matches by reference and deletes
                // exactly the collected object.
                this.Remove(keyValue);
            }
        }

        /// <summary>
        /// A whole-number argument binds here rather than to the key overload; List.Clear() with no
        /// argument still empties everything.
        /// </summary>
        public void Clear(Int64 parentId)
        {
            var remove = new List<KeyValue>();
            foreach (var keyValue in this)
            {
                if (keyValue.ParentId == parentId)
                {
                    remove.Add(keyValue);
                }
            }
            foreach (var keyValue in remove)
            {
                this.Remove(keyValue);
            }
        }

        public void Serialize(iStream stream)
        {
            var listLength = Count;
            // Count is an Int32, which matches the ToInt32 read in Deserialize.
            stream.Add(listLength);
            foreach (var keyValue in this)
            {
                keyValue.Serialize(stream);
            }
        }

        public void Deserialize(iStream stream)
        {
            // Entries read here are added after any existing entries.
            var listLength = stream.ToInt32();
            for (var i = 0; i < listLength; i++)
            {
                var temp = new KeyValue();
                temp.Deserialize(stream);
                Add(temp);
            }
        }
    }

    public class KeyValue
    {
        public Int64 Id;
        public Int64 ParentId;
        public string Key;
        public string Value;

        public KeyValue()
        {

        }

        public KeyValue(Int64 id, Int64 parentId, string key, string val)
        {
            Id = id;
            ParentId = parentId;
            Key = key;
            Value = val;
        }

        public void Serialize(iStream stream)
        {
            // The write order must match Deserialize: Id, ParentId, Key, Value.
            stream.Add(Id);
            stream.Add(ParentId);
            stream.Add(Key);
            stream.Add(Value);
        }

        public void Deserialize(iStream stream)
        {
            Id = stream.ToInt64();
            ParentId = stream.ToInt64();
            Key = stream.ToString();
            Value = stream.ToString();
        }

        public override string ToString()
        {
            // Returns the raw Value, which may be null.
            return Value;
        }

        public Int32 ToInt()
        {
            return Generic.ToInt32(Value);
        }

        public Int64 ToLong()
        {
            return Generic.ToInt64(Value);
        }

        public bool ToBool()
        {
            return Generic.ToBool(Value);
        }
    }
}
