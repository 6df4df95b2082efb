/*
 * Keeps linkable controls grouped by property id so that, when linking is on, a press on one
 * control steps the same property on every control in its group. Controls join with Add, which
 * subscribes to their three events, and leave with Remove, RemoveAll or Clear, which unsubscribe.
 * After every value change or linked step, UpdateControls recomputes the group's enable flags so
 * that a direction stays available only if every member can take it. EnableLink switches between
 * linked and independent controls and reapplies the flags at once.
 */
using InSight.UiMain.UiCamera.Properties;
using P1.CameraSdk;
using System;
using System.Collections.Generic;
using System.Linq;

namespace iXTrigger.UiMain.UiReview
{
    class LinkedPropertyController : IDisposable
    {
        public LinkedPropertyController()
        {
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose does nothing, and Clear runs only on the explicit disposing path.
            if (!_disposed)
            {
                if (disposing)
                {
                    Clear();
                }
                _disposed = true;
            }
        }
        /// <summary>
        /// Drops all groups and unsubscribes from the controls' events.
        /// </summary>
        public void Clear()
        {
            // The matches are copied first because each Remove changes both the group list and the
            // dictionary.
            foreach (var item in _linkableControls.Values.SelectMany(group => group).ToList())
            {
                Remove(item);
            }
            _linkableControls.Clear();
        }
        public void Add(LinkableControlViewModel linkableControl)
        {
            if (linkableControl is null)
            {
                return;
            }

            // The first control for a property creates its group.
            if (!_linkableControls.ContainsKey(linkableControl.PropertyId))
            {
                _linkableControls[linkableControl.PropertyId] = new List<LinkableControlViewModel>();
            }

            // A duplicate is ignored so its handlers are not subscribed twice, which would step it
            // twice per press.
            if (_linkableControls[linkableControl.PropertyId].Contains(linkableControl))
            {
                return;
            }

            _linkableControls[linkableControl.PropertyId].Add(linkableControl);

            linkableControl.ValueChangedEvent += ValueChanged;
            linkableControl.IncrementEvent += Increment;
            linkableControl.DecrementEvent += Decrement;
        }
        public void Remove(LinkableControlViewModel linkableControl)
        {
            if (linkableControl is null)
            {
                return;
            }

            if (_linkableControls.ContainsKey(linkableControl.PropertyId))
            {
                _linkableControls[linkableControl.PropertyId].Remove(linkableControl);
                // An emptied group is dropped so that no key remains without controls.
                if (_linkableControls[linkableControl.PropertyId].Count == 0)
                {
                    _linkableControls.Remove(linkableControl.PropertyId);
                }

                linkableControl.ValueChangedEvent -= ValueChanged;
                linkableControl.IncrementEvent -= Increment;
                linkableControl.DecrementEvent -= Decrement;
            }
        }
        /// <summary>
        /// ToList copies the matches because Remove changes the list being scanned; a group emptied
        /// here is removed from the dictionary during the outer loop, which Dictionary allows
        /// during enumeration.
        /// </summary>
        public void RemoveAll(string cameraSerialNo)
        {
            foreach (var group in _linkableControls.Values)
            {
                foreach (var item in group.Where(lc => lc.CameraSerialNo == cameraSerialNo).ToList())
                {
                    Remove(item);
                }
            }
        }
        public void UpdateAllControls()
        {
            foreach (var propertyId in _linkableControls.Keys)
            {
                UpdateControls(propertyId);
            }
        }
        private void UpdateControls(uint propertyId)
        {
            // Both flags start true so that AND-ing over the group gives true only when every
            // member allows that direction.
            bool finalEnableIncrement = true;
            bool finalEnableDecrement = true;
            if (_linkableControls.ContainsKey(propertyId))
            {
                if (_enableLink)
                {
                    foreach (var item in _linkableControls[propertyId])
                    {
                        // The base IncrementEnabled and DecrementEnabled are read here, not the
                        // combined flags, so values set by an earlier pass do not feed back into
                        // this one.
                        finalEnableIncrement &= item.IncrementEnabled;
                        finalEnableDecrement &= item.DecrementEnabled;
                    }

                    foreach (var item in _linkableControls[propertyId])
                    {
                        // For example, if control A can increment but control B cannot,
                        // finalEnableIncrement is false and both controls lose increment.
                        item.EnableIncrementCombined = finalEnableIncrement;
                        item.EnableDecrementCombined = finalEnableDecrement;
                    }

                    foreach (var item in _linkableControls[propertyId])
                    {
                        if (item is LinkableBinaryControlViewModel)
                        {
                            // Binary controls are enabled only when exactly one direction is open:
                            // increment true with decrement false gives true, while both true or
                            // both false gives false.
                            if (finalEnableDecrement == finalEnableIncrement)
                            {
                                item.EnableControl = false;
                            }
                            else
                            {
                                item.EnableControl = true;
                            }
                        }
                    }
                }
                else
                {
                    foreach (var item in _linkableControls[propertyId])
                    {
                        // With linking off, each control falls back to its own base flags, because
                        // the combined getters still AND with IncrementEnabled and
                        // DecrementEnabled.
                        item.EnableIncrementCombined = true;
                        item.EnableDecrementCombined = true;
                        item.EnableControl = true;
                    }
                }
            }
        }
        public void ValueChanged(LinkableControlViewModel linkableControl)
        {
            UpdateControls(linkableControl.PropertyId);
        }
        public void Increment(LinkableControlViewModel linkableControl)
        {
            // These handlers are attached only in Add, so the sender's group exists here; with
            // linking on, every member steps, the sender included, and then the flags are
            // recomputed.
            if (_enableLink)
            {
                foreach (var item in _linkableControls[linkableControl.PropertyId])
                {
                    item.Increment();
                }

                UpdateControls(linkableControl.PropertyId);
            }
            else
            {
                linkableControl.Increment();
            }
        }
        public void Decrement(LinkableControlViewModel linkableControl)
        {
            if (_enableLink)
            {
                foreach (var item in _linkableControls[linkableControl.PropertyId])
                {
                    item.Decrement();
                }

                UpdateControls(linkableControl.PropertyId);

            }
            else
            {
                linkableControl.Decrement();
            }
        }
        public void Synchronize(LinkableControlViewModel linkableControl)
        {
            if (linkableControl is null)
            {
                return;
            }
            var propertyId = linkableControl.PropertyId;
            var value = linkableControl.PropertyValue;

            // The property must have a group or the indexer throws; the value is written to every
            // member, the source included.
            foreach (var item in _linkableControls[propertyId])
            {
                item.WriteProperty(value, true);
            }
        }
        public bool EnableLink
        {
            get { return _enableLink; }
            // Turning linking off re-enables every control's increment, decrement and
            // EnableControl right away.
            set
            {
                _enableLink = value;
                UpdateAllControls();
            }
        }

        #region Member Variables

        bool _disposed = false;

        bool _enableLink = false;
        /// <summary>
        /// The key is the property id; each list holds distinct controls for that property.
        /// </summary>
        Dictionary<uint, List<LinkableControlViewModel>> _linkableControls = new Dictionary<uint, List<LinkableControlViewModel>>();

        #endregion
    }
}
