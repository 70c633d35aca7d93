using System;

namespace Zallatra.Visio.Domain.Interfaces
{
    /// <summary>
    /// Marks a plug-in assembly: the name configurations use as PluginName, its IDatastore class
    /// and its view class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class DatastorePluginAttribute : Attribute
    {
        public DatastorePluginAttribute(string name, Type datastoreType, Type viewType)
        {
            Name = name;
            DatastoreType = datastoreType;
            ViewType = viewType;
        }

        public string Name { get; private set; }

        public Type DatastoreType { get; private set; }

        public Type ViewType { get; private set; }
    }
}
