using System;
using System.Collections.Generic;

namespace Landezo.Devices
{
    /// <summary>
    /// DeviceConnectionEventArgs that contains status information for a device state change event.
    /// </summary>
    internal class DeviceConnectionEventArgs : EventArgs
    {
        public DeviceConnectionEventArgs(DeviceConnectionState state, IMeasurementDevice device)
        {
            this.State = state;
            this.Device = device;
        }

        public IMeasurementDevice Device { get; private set; }
        public DeviceConnectionState State { get; private set; }
        public string DeviceModelId { get; set; }
    }

    /// <summary>
    /// Represents a message coming from the measurement device e.g. error messages.
    /// </summary>
    internal class DeviceMessage
    {
        /// <summary>
        /// Channel 0 maps to "I" and 1 to "II". Any other value gives an empty string.
        /// </summary>
        public DeviceMessage(string mnem, int channel, int num, bool isError)
        {
            this.Mnemonic = mnem;
            this.Number = num;
            this.IsError = isError;

            switch (channel)
            {
                case 0:
                    this.Channel = "I";
                    break;

                case 1:
                    this.Channel = "II";
                    break;

                default:
                    this.Channel = "";
                    break;
            }
        }

        /// <summary>
        /// Channel stays null here. Because string == treats null and "" as different, this message
        /// never equals one built with an unknown channel.
        /// </summary>
        public DeviceMessage(string mnem, int num, bool isError)
        {
            this.Mnemonic = mnem;
            this.Number = num;
            this.IsError = isError;
        }

        public string Mnemonic { get; private set; }

        /// <summary>
        /// Channel of the source of the message e.g. channel 1 when the message is related to channel 1.
        /// </summary>
        public string Channel { get; private set; }

        public int Number { get; private set; }

        public bool IsError { get; private set; }


        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// IsError does not take part, so an error and a non-error message with the same mnemonic,
        /// number and channel count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            DeviceMessage msg = obj as DeviceMessage;

            if (msg == null)
                return false;
            else if (msg.Mnemonic == Mnemonic && msg.Number == Number && msg.Channel == Channel)
                return true;
            else
                return base.Equals(obj);
        }
    }


    /// <summary>
    /// List of all messages coming from the measurement device.
    /// HasErrors indicates if there is at least one message with IsError = True.
    /// HasNoMessages indicates if there are no messages at all.
    /// </summary>
    internal class DeviceMessageList : ViewModel.MtObservableCollection<DeviceMessage>
    {
        /// <summary>
        /// These start values match an empty list, so the first CheckForErrors only raises events
        /// for real changes.
        /// </summary>
        public DeviceMessageList()
        {
            HasErrors = false;
            HasNoMessages = true;
        }

        public bool HasErrors { get; private set; }

        public bool HasNoMessages { get; private set; }

        /// <summary>The device whose messages the list holds.</summary>
        public object Owner { get; set; }


        /// <summary>
        /// Aligns the overall message list to the passed message list.
        /// Removes messages that are not in the passed list and adds messages that shall be in the passed list.
        /// </summary>
        /// <param name="mList">Passed message list that represents the currently valid messages</param>
        public void Align(List<DeviceMessage> mList)
        {
            //Remove old messages
            foreach (var m in new List<DeviceMessage>(this))
            {
                // Equality here is by Mnemonic, Number and Channel, and IsError is ignored. A
                // message missing from mList gives -1 and is removed. A message found at a
                // different position is also removed, and the add loop then appends it at the end.
                if (mList.IndexOf(m) != this.IndexOf(m))
                {
                    this.Remove(m);
                    // Flags are refreshed after each single change, so observers may see
                    // intermediate HasErrors/HasNoMessages values during one Align call.
                    CheckForErrors();
                }
            }
            
            //Add new messages
            foreach (var m in mList)
            {
                // mList must not be null. Messages are appended in mList order, so the collection
                // only mirrors mList's order when the removal pass has left a matching prefix.
                if (!this.Contains(m))
                {
                    this.Add(m);
                    CheckForErrors();
                }
            }
        }



        private void CheckForErrors()
        {
            //Check for errors

            bool hasErrors = false;

            foreach (var item in this.Items)
            {
                if (item.IsError)
                    hasErrors = true;
            }

            // PropertyChanged is raised only when a value actually flips, which avoids redundant
            // UI updates.
            if (HasErrors != hasErrors)
            {
                HasErrors = hasErrors;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("HasErrors"));
            }

            if (this.Count == 0 && HasNoMessages == false)
            {
                HasNoMessages = true;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("HasNoMessages"));
            }

            if (this.Count != 0 && HasNoMessages == true)
            {
                HasNoMessages = false;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("HasNoMessages"));
            }
        }
    }
}
