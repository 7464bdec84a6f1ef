/*
 * Rebuilds the document's united-line groups from the links on the link layer and reassigns scheme
 * ids so that a group or standalone link does not take over an id already claimed earlier in the
 * pass. It also counts the inconsistencies it corrects. Execute resets the per-run state, switches
 * undo recording off, runs ExecuteCore, installs the fresh UnitedLinkCollection on the document
 * and reports the error count in a message box. ExecuteCore first clears marks, then handles each
 * link once, using UserFlags as a processed mark. AddError marks the offending link and records
 * the message.
 */
using AppNs.Model.DocObjects;
using Northwoods.Go;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace AppNs.Model
{
    public class DocValidator
    {
        readonly Doc _doc;
        HashSet<int> _usedIdSet;
        List<GoChangedEventArgs> _errors;
        bool _idsChanged;
        UnitedLinkCollection _unitedLinkCollection = new UnitedLinkCollection();

        public DocValidator(Doc doc)
        {
            _doc = doc;
        }

        public void Execute()
        {
            _errors = new List<GoChangedEventArgs>();
            _usedIdSet = new HashSet<int>();
            _idsChanged = false;
            _unitedLinkCollection = new UnitedLinkCollection();

            // The previous setting is saved so the finally block can restore it even if
            // ExecuteCore throws.
            var skipsUndoManager = _doc.SkipsUndoManager;
            _doc.SkipsUndoManager = true;

            try
            {
                ExecuteCore();
                _doc.UnitedLinkCollection = _unitedLinkCollection;

                if (_errors.Count > 0)
                {
                    MessageBox.Show("Количество ошибок = " + _errors.Count);
                    return;
                }
                MessageBox.Show("Модель в порядке");
            }
            finally
            {
                _doc.SkipsUndoManager = skipsUndoManager;
                // Undo recording was off, so the changed IDs would otherwise not mark the document
                // as modified. A line that had no ID, or a segment whose ID differed, logs no error.
                if (_errors.Count > 0 || _idsChanged)
                {
                    _doc.ForceModifiedToTrue(); //Чтобы изменения точно записались
                    MainForm.Instance.UpdateTools();
                }
            }
        }

        void ExecuteCore()
        {
            //Очищаем значки ошибок и пометки всех объект
            foreach (GoObject obj in _doc.LinksLayer)
            {
                if (obj is LinkBase link)
                {
                    link.UserFlags = 0;
                    link.IsErrorMark = false;
                }
            }

            // Links whose UserFlags is already 1 were handled as part of an earlier group and are
            // skipped, which is why the previous pass zeroed every flag. Layer order decides which
            // of two links with the same id keeps it.
            foreach (GoObject obj in _doc.LinksLayer)
            {
                if (obj is LinkBase link && link.UserFlags != 1)
                {
                    if (link.IsSubjectOfUnited())
                    {
                        LinkRoamingData roamingData = null;
                        int itemId = 0;
                        int globalId = 0;

                        var ulink = link.UnitedLink;
                        if (ulink != null)
                        {
                            itemId = ulink.SchemeItemId;
                            globalId= itemId;
                            roamingData = ulink.RoamingData;
                        }
                        else
                            AddError(link, "UnitedLink is null, UnitedSchemeItemId=" + link.UnitedSchemeItemId);

                        // The group is collected fresh from the links, and the old UnitedLink
                        // contributes only its id as the preferred value.
                        var unitedLinkInfo = Doc.CollectUnitedLinkInfo(link);

                        if (globalId == 0)
                        {
                            //Если линия еще не обработана - то глобального Id нет, невзирая на наличие ItemId
                            foreach (var childLink in unitedLinkInfo.Links)
                            {
                                globalId = childLink.UnitedSchemeItemId;
                                if (globalId != 0)
                                {
                                    roamingData = childLink.SelfRoamingData;
                                    break;
                                }

                            }
                        }

                        // A candidate id already claimed earlier in this pass, by a group or a
                        // standalone link, is replaced by a new one, and the roaming data that
                        // came with it is dropped. Example: children carrying 0, 17, 17 with no
                        // UnitedLink give globalId 17, kept only if nothing before claimed 17.
                        if (globalId == 0 || _usedIdSet.Contains(globalId))
                        {
                            globalId = _doc.GetNextGlobalId();
                            roamingData = null;
                        }

                        if (itemId != 0 && globalId != itemId)
                        {
                            AddError(link, string.Format("UnitedLink.SchemeItemId {0} >> {1}", itemId, globalId));
                        }


                        //Новая глобальная связка
                        var newUnitedLink = new UnitedLink()
                        {
                            Doc = _doc,
                            SchemeItemId = globalId,
                            RoamingData = roamingData
                        };

                        newUnitedLink.Update(unitedLinkInfo);
                        _unitedLinkCollection.AddUnitedLink(newUnitedLink);
                        _usedIdSet.Add(globalId);

                        // Each child is stamped with the group and id and flagged, so the outer
                        // loop skips the rest of the chain; _idsChanged records whether any
                        // child's stored id, or the old group's id, differed from the final one.
                        foreach (var child in unitedLinkInfo.Links)
                        {
                            _idsChanged |= itemId != globalId || child.UnitedSchemeItemId != globalId;
                            child.UserFlags = 1;
                            child.UnitedLink = newUnitedLink;
                            child.UnitedSchemeItemId = globalId;
                        }
                    }
                    else
                    {
                        //Это НЕ частичная линия, может чуть-чуть и частичная, но не вся
                        //но сбрасываем любые частичные метки, если они есть, потому что эта линия - самодостаточна

                        if (link.UnitedLink != null)
                            AddError(link, "UnitedLink is NOT null, UnitedLink.SchemeItemId=" + link.UnitedLink.SchemeItemId);

                        int itemId = link.UnitedSchemeItemId;
                        var globalId = link.UnitedSchemeItemId;
                        // A standalone link keeps its own id only if the id is still unused; a
                        // duplicate is cleared to 0. Example: two standalone links both holding 5
                        // leave the first at 5 and the second at 0, logging 5 >> 0.
                        if (globalId != 0 && _usedIdSet.Contains(globalId))
                            globalId = 0; //Если Id уже использовался, а использование Id линиями, не входящими в UnitedLink теперь запрещено.

                        // Claiming the id here also means a later group whose children carry it
                        // gets a fresh id.
                        if (globalId != 0)
                            _usedIdSet.Add(globalId);

                        if (itemId != 0 && globalId != itemId)
                        {
                            AddError(link, string.Format("UnitedSchemeItemId {0} >> {1}", itemId, globalId));
                        }

                        link.UserFlags = 1;
                        link.UnitedLink = null;
                        link.UnitedSchemeItemId = globalId;
                    }

                    link.UserFlags = 1; //Пометим об обработке
                }
            }
        }

        void AddError(GoObject obj, string text)
        {
            if (obj is LinkBase link)
                link.IsErrorMark = true;

            // GoChangedEventArgs serves only as a holder here, with the link in Object and the
            // message in OldValue; Execute reads just the count.
            _errors.Add(new GoChangedEventArgs
            {
                Object = obj,
                OldValue = text
            });
        }
    }
}
