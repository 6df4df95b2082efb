/*
 * Holds one typed value behind a lock and notifies subscribers through Signal when the setter
 * receives a different value. ToJson and FromJson convert the value with System.Text.Json.
 * FromJson goes through the setter, so a loaded value that differs notifies subscribers too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace P1Infrastructure.DataEvents
{
    public class DataEvent<T> : DataEventBase
    {
        private readonly object _lock = new object();
        private T _data;

        public DataEvent()
        {
        }

        public DataEvent(T data)
        {
            _data = data;
        }

        /// <summary>
        /// A List value is handed out as a copy, so callers can edit it and assign it back; any
        /// change of value notifies all subscribers.
        /// </summary>
        public T Data
        {
            get
            {
                lock (_lock)
                {
                    // Only List<X> values are copied. Other reference types are returned as stored
                    // and stay shared with the caller.
                    if (_data is IList && typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(List<>))
                    {
                        return (T)Activator.CreateInstance(typeof(T), _data);
                    }
                    return _data;
                }
            }
            set
            {
                lock (_lock)
                {
                    // The default comparer uses reference equality for lists, so assigning back an
                    // edited copy obtained from the getter always counts as a change.
                    if (EqualityComparer<T>.Default.Equals(_data, value))
                    {
                        return;
                    }
                    _data = value;
                }
                // Subscribers are called after the lock is released, so handlers that read Data
                // from other threads are not blocked while they run.
                Signal();
            }
        }

        internal override JsonNode ToJson()
        {
            return JsonSerializer.SerializeToNode(Data);
        }

        internal override void FromJson(JsonNode node)
        {
            Data = node.Deserialize<T>();
        }
    }
}
