/*
 * A bindable list of schemes with a Hashtable index by SchemeId for Find. It also links schemes to
 * UnitNode objects in the document. The link is resolved lazily: InvalidateDocNodes marks it
 * stale, and EnsureDocNodes re-runs ResolveDocNodes only then. Document nodes whose SchemeId
 * matches no scheme are kept in LostDocNodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AppNs.Model.DocObjects;
using Belbeno.WinForms.Common.ComponentModel;

namespace AppNs.Model
{
    public class SchemeCollection : BindingListEx<Scheme>
    {
        private readonly Hashtable _hashtable;
        private bool _docNodesResolved;

        public List<UnitNode> LostDocNodes { get; private set; }

        public SchemeCollection(ICollection<Scheme> items)
        {
            // For duplicate ids the first scheme wins; later ones are left out of both the index
            // and the list.
            var hashtable = new Hashtable(items?.Count ?? 10);
            if (items != null)
            {
                foreach (var scheme in items)
                {
                    var id = scheme.SchemeId;
                    if (!hashtable.ContainsKey(id))
                    {
                        hashtable.Add(id, scheme);
                        Add(scheme);
                    }
                }
            }

            _hashtable = hashtable;
        }

        public void AddScheme(Scheme sub)
        {
            // A scheme with id 0 joins the list but not the index, so Find(0) cannot return it. A
            // duplicate non-zero id throws from Hashtable.Add before the list changes.
            if(sub.SchemeId != 0)
                _hashtable.Add(sub.SchemeId, sub);

            Add(sub);
        }

        internal void InvalidateDocNodes()
        {
            _docNodesResolved = false;
        }

        internal void EnsureDocNodes()
        {
            if (_docNodesResolved)
                return;

            ResolveDocNodes();
        }

        internal void ResolveDocNodes()
        {
            // Every DocNode is cleared before reassignment. If FindObjects returns null, all stay
            // null and LostDocNodes is null.
            _docNodesResolved = true;

            var lostDocNodes = new List<UnitNode>();

            var doc = AppInfrastructure.Instance.GetDoc();

            foreach (var scheme in this)
            {
                scheme.DocNode = null;
            }

            var allDocNodes = doc.FindObjects<UnitNode>();
            if(allDocNodes == null)
            {
                LostDocNodes = null;
                return;
            }

            foreach (var docNode in allDocNodes)
            {
                var scheme = Find(docNode.SchemeId);
                if (scheme == null)
                    lostDocNodes.Add(docNode);
                else
                    scheme.DocNode = docNode;
            }

            // An empty result is stored as null, so callers test for null rather than Count.
            LostDocNodes = lostDocNodes.Count == 0 ? null : lostDocNodes;
        }

        public Scheme Find(int schemeId)
        {
            // The Hashtable indexer returns null for an id that is not present.
            return (Scheme) _hashtable[schemeId];
        }

        /// <summary>
        /// Adds matching schemes in list order and returns how many were added.
        /// </summary>
        public int CollectToList(IList<Scheme> list, Func<Scheme, bool> conditionFunc)
        {
            var n = 0;
            foreach (var scheme in this.Where(conditionFunc))
            {
                list.Add(scheme);
                n++;
            }

            return n;
        }
    }
}
