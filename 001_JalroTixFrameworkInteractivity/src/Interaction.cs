/*
 * Gives callers a facade over whichever street feature engine the user interface currently has
 * open, fetched from StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine on each call,
 * so results follow the engine that is current at call time. Construction runs the licence check
 * before any other member can be used. Feature lookups skip clone features and wrap each engine
 * street feature through Feature.GetFeature, keyed by the engine's SFE_Guid_ID. Handle-based
 * lookups first translate handles to feature ids with GetFeaturesIds. With no open engine, methods
 * return false, null or an empty list.
 */
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Tools;
using BrateLio.KTS_SpatialObjects;
using BrateLio.StreetFeatureEngineDomain.SFEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Media3D;
using Feature = JalroTix.Framework.Interactivity.Core.Feature;
using TableStyle = JalroTix.Framework.Interactivity.Core.TableStyle;

namespace JalroTix.Framework.Interactivity
{
    public class Interaction
    {
        public Interaction()
        {
            // GetCallingAssembly names the assembly whose code invoked this constructor, so that
            // assembly must embed the licence resource; any failure surfaces as LicenceException
            // and no Interaction is created.
            LicenceManager.ThrowIfLicenceNotValid( Assembly.GetCallingAssembly() );
        }

        public bool TryLoadDataExportTemplate( string fullPath, bool? keepExistingAttributes = null )
        {
            // Returns false with no open engine; otherwise the engine's result is returned and a
            // null keepExistingAttributes is passed on unchanged for the engine to interpret.
            StreetFeatureEngine engine = StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine;

            return engine != null && engine.TryLoadDataExportTemplate( fullPath, keepExistingAttributes );
        }

        /// <summary>
        /// Create a dynamic label for the selected point on the <see cref="Feature"/>.
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="selectedPoint">The point within the <see cref="Feature"/>'s geometry that was selected.</param>
        /// <param name="labelInsertionPoint">The point to use when inserting the label on the geometry.</param>
        /// <param name="customDescriptorExpression">When using a custom label expression use this parameter to provide it to the function.</param>
        /// <returns></returns>
        public bool TryCreateDynamicLabel( Feature feature, Point3D selectedPoint, Point3D labelInsertionPoint, string customDescriptorExpression )
        {
            // Each of the three guards returns false instead of throwing: a null feature, a
            // reference whose Target no longer resolves to a street feature, or a feature with no
            // owning engine.
            if (feature == null)
            {
                return false;
            }

            var instance = feature.featureRef.Target;
            if (instance == null)
            {
                return false;
            }

            var engine = instance.StreetFeatureEngine;
            if (engine == null)
            {
                return false;
            }

            // Point3D values are copied component by component into the engine's Vertex type.
            var selectedPointVertex = new Vertex( selectedPoint.X, selectedPoint.Y, selectedPoint.Z );
            var labelInsertionVertex = new Vertex(
                labelInsertionPoint.X, labelInsertionPoint.Y, labelInsertionPoint.Z );

            // Determine which geometry in the feature was clicked closest to and use it
            // to create the label. Otherwise the label will be created on the featureGeometry.
            Guid supportingGeometryId = new Guid();
            // The id starts as Guid.Empty and is changed only through the ref argument, so the
            // check below reads the id rather than any return value of the lookup.
            engine.GetClosestGeometryIdAtPoint( feature.featureId, selectedPointVertex, ref supportingGeometryId );
            if (Equals( supportingGeometryId, Guid.Empty ))
            {
                supportingGeometryId = instance.GeometryID;
            }

            // The engine's success flag is the method's result; withDynamicLabel is fixed to true
            // and the expression, which may be null, is passed through as given.
            return engine.TryCreateDataAnnotation(
                feature.featureId, supportingGeometryId, selectedPointVertex, labelInsertionVertex,
                withDynamicLabel: true, expression: customDescriptorExpression );
        }

        public bool TryReadTableStyles( out IEnumerable<TableStyle> tableStyles )
        {
            // Assigned first so the out value is null when no engine is open.
            tableStyles = null;

            var engine = StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine;

            if (engine == null)
            {
                return false;
            }

            // Collects the ids of TableStyle entries in the style store; the query is lazy and
            // only runs when the foreach below enumerates it.
            var keys = engine.EntityStyleStore.Values
                .OfType<BrateLio.KTS_SpatialObjects.TableStyle>()
                .Select( ts => ts.ID );

            var styles = new List<TableStyle>();
            foreach (var key in keys)
            {
                // Each style is fetched again by id; the as cast drops anything that is null or
                // not a TableStyle, so such keys are skipped silently.
                var instance = engine.GetEntityStyle( key, false ) as BrateLio.KTS_SpatialObjects.TableStyle;
                if (instance != null)
                {
                    var style = new TableStyle( instance );
                    styles.Add( style );
                }
            }

            // With an engine but no styles, tableStyles is an empty list while the method returns
            // false, so callers should test the return value, not null.
            tableStyles = styles;

            return styles.Count > 0;
        }

        public Feature GetLastInsertedFeature()
        {
            var engine = StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine;
            if (engine != null)
            {
                // Prefers the non-clone feature whose ID matches LastInsertedFeatureID; if that id
                // is no longer in the store or belongs only to a clone, the fallback below takes
                // the last non-clone in store enumeration order.
                var lastInserted = engine.StreetFeaturesStore.Values.FirstOrDefault(
                    feature => !feature.IsClone && feature.ID == engine.LastInsertedFeatureID );
                if (lastInserted == null)
                {
                    lastInserted = engine.StreetFeaturesStore.Values.LastOrDefault(
                        feature => !feature.IsClone );
                }

                if (lastInserted != null)
                {
                    // The engine is read again from the manager here rather than through the local
                    // variable.
                    return Feature.GetFeature(
                        StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine.SFE_Guid_ID,
                        lastInserted );
                }
            }

            return null;
        }

        public Feature GetNextFeature( Feature thisFeature )
        {
            var engine = StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine;
            if (engine != null)
            {
                // Neighbours are positions in a snapshot of the store's value order; clones are
                // skipped only when matching thisFeature, so the returned neighbour itself may be
                // a clone.
                var lst = engine.StreetFeaturesStore.Values.ToList();
                int index = lst.FindIndex(
                    feature => !feature.IsClone && feature.ID == thisFeature.featureId );

                // Null when thisFeature is not found (index -1) or is last; for example, with 3
                // entries and thisFeature at index 2, index + 1 equals 3 and is not below Count.
                if (index >= 0 && index + 1 < lst.Count)
                {
                    return Feature.GetFeature(
                        StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine.SFE_Guid_ID,
                        lst[ index + 1 ] );
                }
            }

            return null;
        }

        public Feature GetPrevFeature( Feature thisFeature )
        {
            var engine = StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine;
            if (engine != null)
            {
                var lst = engine.StreetFeaturesStore.Values.ToList();
                int index = lst.FindIndex(
                    feature => !feature.IsClone && feature.ID == thisFeature.featureId );

                // Requires index of at least 1, so a feature at position 0 and a missing feature
                // (index -1 gives -2) both return null.
                if (index - 1 >= 0)
                {
                    return Feature.GetFeature(
                        StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine.SFE_Guid_ID,
                        lst[ index - 1 ] );
                }
            }

            return null;
        }

        /// <summary>
        /// Get all the features from the currently open engine.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Feature> GetAllFeatures()
        {
            var features = new List<Feature>();

            var engine = StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine;
            if (engine != null)
            {
                // The result is a filled list, not a lazy query, so later changes to the engine do
                // not alter it.
                features.AddRange(
                    engine.StreetFeaturesStore.Values.Where( feature => !feature.IsClone )
                        .Select( feature => Feature.GetFeature(
                            StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine.SFE_Guid_ID,
                            feature ) ) );
            }

            return features;
        }

        /// <summary>
        /// Get all the features of the given <see cref="Feature"/> type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public IEnumerable<T> GetAllFeatures<T>() where T : Feature
        {
            // OfType filters by runtime type, so asking for a base type such as Polyline also
            // yields Cable and Duct instances.
            return GetAllFeatures().OfType<T>();
        }

        /// <summary>
        /// Gets the features by GEDI handle.
        /// </summary>
        /// <param name="handles"></param>
        /// <returns></returns>
        public IEnumerable<Feature> GetAllFeatures( IEnumerable<long> handles )
        {
            var features = new List<Feature>();

            // A null or empty handle list, or no open engine, returns an empty list.
            if (handles != null && handles.Any() && StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine != null)
            {
                // Handles the engine cannot resolve are dropped silently; if none resolve, the
                // empty list is returned.
                var featureIds = GetFeaturesIds( handles );
                if (featureIds.Any())
                {
                    var engine = StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine;
                    if (engine != null)
                    {
                        // Results come in store order, not handle order, and each store feature
                        // appears at most once even when several handles map to the same id.
                        features.AddRange(
                            engine.StreetFeaturesStore.Values
                                .Where( feature => !feature.IsClone && featureIds.Contains( feature.ID ) )
                                .Select( feature => Feature.GetFeature(
                                    StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine.SFE_Guid_ID,
                                    feature ) ) );
                    }
                }
            }

            return features;
        }

        /// <summary>
        /// Gets the features of the given <see cref="Feature"/> type by GEDI handle.
        /// </summary>
        /// <param name="handles"></param>
        /// <returns></returns>
        public IEnumerable<T> GetAllFeatures<T>( IEnumerable<long> handles ) where T : Feature
        {
            // Same handle lookup as above, narrowed by runtime type with OfType.
            return GetAllFeatures( handles ).OfType<T>();
        }

        private IEnumerable<Guid> GetFeaturesIds( IEnumerable<long> handles )
        {
            // Relies on the caller having checked that an engine is open, because the engine is
            // dereferenced without a null test.
            var result = new List<Guid>();

            // One variable is reused across iterations through ref, and its value is copied into
            // the list only when GetSFIDFromHandle returns true; duplicate handles therefore give
            // duplicate ids.
            Guid featureId = Guid.Empty;
            foreach (var handle in handles)
            {
                if (StreetFeatureEngineManager.Instance.UserInterfaceCurrentEngine.GEDI_UserInteraction.GetSFIDFromHandle(
                        handle, ref featureId ))
                {
                    result.Add( featureId );
                }
            }

            return result;
        }
    }
}
