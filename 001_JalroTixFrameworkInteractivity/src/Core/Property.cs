/*
 * Wraps a named value that is either bound to an external source or held locally, and exposes it
 * with change notification and dirty tracking. A bound instance gets a delegate that returns a
 * tuple of a feature and an object. That object is either an attribute wrapping parameter content
 * or a parameter itself, and the constructor reads the name, alias, value and type from it.
 * GetLatestChanges re-reads the value and clears the dirty flag, the Value setter marks the
 * instance dirty, and Commit writes the local value back and tells the feature which parameter
 * changed. Local instances have no delegate, so both sync methods return at once for them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using JalroTix.Framework.Interactivity.Interfaces;


namespace JalroTix.Framework.Interactivity.Core
{
    public class Property: IProperty, INotifyPropertyChanged
    {
        /// <summary>
        /// Called again on every sync, so each sync works on whatever the delegate returns at that
        /// moment; it is null only for local instances.
        /// </summary>
        private Func<object> retrieveInstanceFunc;
        private bool isLocal;
        /// <summary>
        /// Stays null for local instances, where ValueType falls back to the runtime type of the
        /// current value.
        /// </summary>
        private Type valueType;

        private object value;
        private string name;
        private string alias;
        private bool isDirty;

        internal Property(Func<object> getInstanceFunc, string name)
        {
            retrieveInstanceFunc = getInstanceFunc;
            // Any failure becomes the same InvalidOperationException, including a delegate result
            // that is not the expected tuple (the as-cast yields null and Item2 throws); this also
            // replaces the exception thrown by the else branch.
            try
            {
                var instance = (retrieveInstanceFunc() as Tuple<BrateLio.StreetFeatureEngineDomain.StreetFeature.SFStreetFeature, object>).Item2;
                var attr = instance as BrateLio.StreetFeatureEngineDomain.StreetFeature.SFAttribute;
                if (attr != null)
                {
                    this.name = name;
                    this.alias = Helper.GetAlias(attr.PRMContent);
                    this.value = Helper.GetValue(attr.PRMContent);
                    // Attribute-backed values always report string as their type, whatever the
                    // content holds.
                    this.valueType = typeof(string);
                }
                else if (instance is KSS_Parameters.Parameters.PRMParameter)
                {
                    this.name = name;
                    var prm = instance as KSS_Parameters.Parameters.PRMParameter;
                    this.alias = Helper.GetAlias(prm);
                    this.value = Helper.GetValue(prm);
                    this.valueType = Helper.GetValueType(prm);
                }
                else
                {
                    throw new InvalidOperationException("Property cannot be retrieved");
                }
            }
            catch
            {
                throw new InvalidOperationException("Property cannot be retrieved");
            }
        }

        public void GetLatestChanges()
        {
            if (retrieveInstanceFunc == null)
            {
                return;
            }
            try
            {
                var instance = (retrieveInstanceFunc() as Tuple<BrateLio.StreetFeatureEngineDomain.StreetFeature.SFStreetFeature, object>).Item2;
                var attr = instance as BrateLio.StreetFeatureEngineDomain.StreetFeature.SFAttribute;
                if (attr != null)
                {
                    // SetField raises PropertyChanged for Value only when the re-read value
                    // differs, and it does not mark the instance dirty.
                    SetField(ref this.value, Helper.GetValue(attr.PRMContent), "Value");
                }
                else if (instance is KSS_Parameters.Parameters.PRMParameter)
                {
                    var prm = instance as KSS_Parameters.Parameters.PRMParameter;
                    SetField(ref this.value, Helper.GetValue(prm), "Value");
                }
            }
            catch
            {
                throw new InvalidOperationException("Property cannot be retrieved");
            }
            // Reached only when the read did not throw. An instance of neither kind leaves the
            // value unchanged but still clears the flag, so pending local edits stop being marked
            // dirty.
            IsDirty = false;
        }


        public Property(string name, string alias, object value)
        {
            this.name = name;
            this.alias = alias;
            this.value = value;
            this.isLocal = true;
        }

        internal bool IsLocal
        {
            get { return isLocal; }
        }


        public Type ValueType {
            // For example, a local instance holding 5 reports Int32, and one holding null reports
            // null.
            get { return valueType ?? value?.GetType(); }
        }

        public object Value {
            get { return value; }
            // The dirty flag is set only on a real change, so assigning an equal value leaves it
            // as it was.
            set { if (SetField(ref this.value, value, "Value")) { IsDirty = true; } }
        }

        public string Name
        {
            get { return name; }
        }

        public string Alias
        {
            get { return alias; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsDirty
        {
            get { return isDirty; }
            private set { SetField(ref isDirty, value, "IsDirty"); }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns whether the field changed so callers can react only to real changes. With T as
        /// object, boxed values are compared by their Equals.
        /// </summary>
        private bool SetField<T>(ref T field, T value, string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }


        public void Commit()
        {
            if (retrieveInstanceFunc == null)
            {
                return;
            }
            try
            {
                var tuple = (retrieveInstanceFunc() as Tuple<BrateLio.StreetFeatureEngineDomain.StreetFeature.SFStreetFeature, object>);
                var instance = tuple.Item2;
                var featureInstance = tuple.Item1;
                var attr = instance as BrateLio.StreetFeatureEngineDomain.StreetFeature.SFAttribute;
                if (attr != null)
                {
                    object pval = Helper.GetValue(attr.PRMContent);
                    // The source is written and the feature notified only when the stored value
                    // differs. IsDirty is not cleared here, so it stays set until GetLatestChanges
                    // runs.
                    if (!EqualityComparer<object>.Default.Equals(pval, this.value)) {
                        Helper.SetValue(attr.PRMContent, this.value);
                        featureInstance.OnPropertyChanged(((KSS_Parameters.Parameters.PRMParameter)attr.PRMContent).Name, ((KSS_Parameters.Parameters.PRMParameter)attr.PRMContent).PropertyChangedFlags);
                    }
                    
                }
                else if (instance is KSS_Parameters.Parameters.PRMParameter)
                {
                    var prm = instance as KSS_Parameters.Parameters.PRMParameter;
                    object pval = Helper.GetValue(prm);
                    if (!EqualityComparer<object>.Default.Equals(pval, this.value))
                    {
                        Helper.SetValue(prm, this.value);
                        featureInstance.OnPropertyChanged(prm.Name, prm.PropertyChangedFlags);
                    }
                }
            }
            catch {
                throw new InvalidOperationException("Property cannot be retrieved");
            }
        }
    }
}
