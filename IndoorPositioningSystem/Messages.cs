namespace IndoorPositioningSystem {
    using System;

    using GalaSoft.MvvmLight.Messaging;

    /// <summary>
    /// Asks the user a yes/no question; the receiver calls back with the answer.
    /// </summary>
    public class YesNoQueryMessageParam : NotificationMessageAction<bool> {
        public YesNoQueryMessageParam(string question, Action<bool> callback) : base(question, callback) {
        }
    }

    /// <summary>
    /// Asks the receiver to save the current site.
    /// </summary>
    public class SaveSiteMessageParam : MessageBase {
    }
}
