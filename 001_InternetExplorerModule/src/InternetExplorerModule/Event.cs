using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace InternetExplorerModule
{
    /// <summary>
    /// The IModuleEvents interface is used to set the connection point
    /// between the module and the app host. This is the Managed Connection 
    /// Point approach provided by managed COM+.
    /// </summary>
    [GuidAttribute(EventSupport.strEventInterfaceGUID)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IModuleEvents
    {
        // This interface is the interface which will be exposed to client scripting.
    }
    /// <summary>
    /// The IModuleEvents_Event interface is implemented by the IEModuleDelegate
    /// .NET object. This is the Managed Connection Point approach provided by
    /// managed COM+.
    /// </summary>
    [GuidAttribute(EventSupport.strEventInterfaceForEventSourceGUID)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public partial interface IModuleEvents_Event
    {
        // This interface is the interface which will be exposed to client scripting.
        #region IModuleEvents_Event Members
        void TriggerEvent(string text);
        #endregion
    }

    /// <summary>
    /// The EventCondition is an enumaration used to add and remove
    /// event handles, making them more flexible. You could call
    /// AddEventHandler(new PluginDelegate(MyDelegate), EventCondition.FireToAllSubscribers)
    /// and your delegate would be fired immediately with a call to the
    /// last thing value that was fired. 
    /// </summary>
    public enum EventCondition
    {
        /// <summary>
        /// Calls only the handler being added or removed, passing it the cached last value. Before
        /// any event has fired, that value is null.
        /// </summary>
        FireToCurrentSubscriber,
        /// <summary>
        /// Goes through TriggerEvent, so every connected handler gets the cached value and the
        /// cache is rewritten with that same value.
        /// </summary>
        FireToAllSubscribers,
        /// <summary>
        /// Only changes the handler list and calls nothing. Every internal add and remove in this
        /// file uses this condition.
        /// </summary>
        FireToNoSubscriber,
    };

    /// <summary>
    /// Events are declared as delegates and implemented manually by adding
    /// and removing the delegates.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IModuleEvents))]
    [ComVisible(true)]
    public class IEModuleDelegate : IModuleEvents_Event
    {

        //=============================================================================
        // This object can be set from the outside. Setting it to a valid object
        // makes the module fire a callback to the referenced object. The outer code
        // is responsible for properly disconnecting on unload.
        private object m_scriptCallbackObject;
        public object ScriptCallbackObject
        {
            get { return m_scriptCallbackObject; }
            set
            {
                // Delegate removal matches on target and method, so the new delegate built below
                // finds and removes the one added by an earlier set.
                m_scriptCallbackObject = value;
                // the handler is connected once, whichever object is set
                RemoveEventHandler(new PluginDelegate(TriggerScriptCallback), EventCondition.FireToNoSubscriber);
                // A null object leaves the handler detached, so TriggerScriptCallback is not
                // called until an object is set again.
                if (m_scriptCallbackObject != null)
                    AddEventHandler(new PluginDelegate(TriggerScriptCallback), EventCondition.FireToNoSubscriber);
            }
        }


        /// <summary>
        /// Event handler that routes events to a JavaScript object if it's
        /// registered. This handler is always connected if a object is specified,
        /// so events are always fired.
        /// </summary>
        /// <param name="text"></param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void TriggerScriptCallback(String text)
        {
            // we better have a valid object
            if (m_scriptCallbackObject == null)
                return;

            object pObj = null;
            Type pType;

            // retrieve the object under the lock
            lock (m_EventLock)
            {
                pObj = m_scriptCallbackObject;
            }
            // The field can be cleared between the first test and the lock, so the copy is tested
            // again.
            if (pObj == null)
            {
                return;
            }

            // get the type so we can fire the event
            pType = pObj.GetType();
            // An empty member name invokes the object's default member, called with the text as
            // its only argument. Any failure drops the object and detaches this handler, so later
            // events no longer reach it.
            try
            {
                // fire the default method if it's implemented
                pType.InvokeMember("",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                pObj,
                new object[] { text });
            }
            catch (Exception)
            {
                // if Script failed (or isn't implemented), remove the callbacks
                m_scriptCallbackObject = null;
                // if it's in there
                RemoveEventHandler(new PluginDelegate(TriggerScriptCallback), EventCondition.FireToNoSubscriber);
            }
        }
        //=============================================================================


        // the last fired value is cached here so that it can be passed
        // to handlers that connect later.
        private string m_lastData;
        /// <summary>
        /// Subscribing through the event never fires and never replays the cached value. Use
        /// AddEventHandler with a condition for that.
        /// </summary>
        public event PluginDelegate PluginEvent
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            add
            {
                AddEventHandler(value, EventCondition.FireToNoSubscriber);
            }

            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            remove
            {
                RemoveEventHandler(value, EventCondition.FireToNoSubscriber);
            }
        }
        //=============================================================================


        //=============================================================================
        // internal data
        private static object m_EventLock = new object();           // lock for synchronziation
        /// <summary>
        /// Guarded by m_EventLock, which is static and therefore shared by every instance of this
        /// class. Null means there are no handlers.
        /// </summary>
        private PluginDelegate m_pluginDelegate;                // internal delegate to fire events

        #region Construction and operator handers
        /// <summary>
        /// Default constructor initializes the last value stored.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public IEModuleDelegate()
            : base()
        {
            // there is no last value, so use default
            m_lastData = null;
        }

        /// <summary>
        /// The operator overload constructor that is called by the "+" and "-" overloads.
        /// </summary>
        /// <param name="other"></param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public IEModuleDelegate(IEModuleDelegate other)
        {
            // if we have another event then copy from it, otherwise create a new one
            if (other != null)
            {
                // Delegates are immutable and += builds a new one, so sharing the reference lets
                // the copy change its own list without altering the source's.
                m_pluginDelegate = other.m_pluginDelegate;
                m_lastData = other.m_lastData;
            }
            else
            {
                m_pluginDelegate = null;
                m_lastData = null;
            }
        }

        /// <summary>
        /// The "+" operator overloads the use of events, so we can use event = event + new event.
        /// </summary>
        /// <param name="del"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static IEModuleDelegate operator +(IEModuleDelegate del, PluginDelegate handler)
        {
            // make a copy of the current state
            IEModuleDelegate pClone = new IEModuleDelegate(del);

            // and add the event handler without firing
            pClone.AddEventHandler(handler, EventCondition.FireToNoSubscriber);
            // The source instance is left unchanged. The caller must keep the returned copy for
            // the handler to stay registered.
            return pClone;
        }

        /// <summary>
        /// The "-" operator overloads the use of events, so we can use event = event -  an event.
        /// safely.
        /// </summary>
        /// <param name="del"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static IEModuleDelegate operator -(IEModuleDelegate del, PluginDelegate handler)
        {
            // make a copy just in case any other copies are still referring
            IEModuleDelegate pClone = new IEModuleDelegate(del);

            // and remove the event handler without firing
            pClone.RemoveEventHandler(handler, EventCondition.FireToNoSubscriber);
            return pClone;
        }
        #endregion

        #region Event Handler registration and firing

        /// <summary>
        /// Adds an event handler that is called whenever our event is triggered.
        /// We pass the cached value to the delegate and fire it depending on the condition.
        /// </summary>
        /// <param name="handler">Delegate that receives the event</param>
        /// <param name="condition">The condition of the handler to be added</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void AddEventHandler(PluginDelegate handler, EventCondition condition)
        {
            // Only the read of the cache is locked. An event fired between this read and the add
            // is not replayed to the new handler.
            string valueToFire;

            // we must synchronize the setting to keep it from changing in the middle of the add
            lock (m_EventLock)
                valueToFire = this.m_lastData;

            AddEventHandler(handler, condition, valueToFire);
        }

        /// <summary>
        /// Removes an event handler that is called whenever our event is triggered.
        /// We pass the cached value to the delegate and fire it depending on the condition.
        /// </summary>
        /// <param name="handler">Delegate that receives the event</param>
        /// <param name="condition">The condition of the handler to be removed</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void RemoveEventHandler(PluginDelegate handler, EventCondition condition)
        {
            string valueToFire;

            // we must synchronize the setting to keep it from changing in the middle of the remove
            lock (m_EventLock)
                valueToFire = this.m_lastData;

            // fire the event to the current handler, or all subscribers or nobody
            RemoveEventHandler(handler, condition, valueToFire );
        }

        /// <summary>
        /// Adds an event handler that is called whenever our event is triggered.
        /// We pass the given value to the delegate and fire it depending on the condition.
        /// </summary>
        /// <param name="handler">Delegate that receives the event</param>
        /// <param name="condition">The condition of the handler to be added</param>
        /// <param name="valueToFire">The event value to be passed</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void AddEventHandler(PluginDelegate handler, EventCondition condition, String valueToFire)
        {
            // Handle the multi-cast delegates
            lock (m_EventLock)
            {
                // The handler is added before any firing, so FireToAllSubscribers reaches the new
                // handler as well. Adding the same handler twice registers it twice, and it is
                // then called twice per event.
                if (m_pluginDelegate == null)
                    m_pluginDelegate = handler;
                else
                    m_pluginDelegate += handler;
            }

            // fire the event if necessary
            switch (condition)
            {
                // If the handler throws, the exception reaches the caller with the handler already
                // registered.
                case EventCondition.FireToCurrentSubscriber:
                    // if it's a specific subscriber only, call just the handler
                    handler(valueToFire);
                    break;
                case EventCondition.FireToAllSubscribers:
                    // if it's all subscribers, call all of them
                    this.TriggerEvent(valueToFire);
                    break;
            }
        }

        /// <summary>
        /// Removes an event handler that is called whenever our event is triggered.
        /// We pass the given value to the delegate and fire it depending on the condition.
        /// </summary>
        /// <param name="handler">Delegate that receives the event</param>
        /// <param name="condition">The condition of the handler to be removed</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void RemoveEventHandler(PluginDelegate handler, EventCondition condition, String valueToFire)
        {
            // fire the event if necessary
            switch (condition)
            {
                // Firing comes before the removal, so FireToAllSubscribers still reaches the
                // handler being removed.
                case EventCondition.FireToCurrentSubscriber:
                    // if it's a specific subscriber only, call just the handler
                    handler(valueToFire);
                    break;
                case EventCondition.FireToAllSubscribers:
                    // if it's all subscribers, call all of them
                    this.TriggerEvent(valueToFire);
                    break;
            }

            lock (m_EventLock)
            {
                // Subtraction removes the last matching entry. A handler that is not in the list
                // leaves the list unchanged.
                if (m_pluginDelegate != null)
                    m_pluginDelegate -= handler;
            }
        }

        /// <summary>
        /// The TriggerEvent fires the event to all connected delegates and caches
        /// the value for handlers that connect later.
        /// </summary>
        /// <param name="text"></param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void TriggerEvent(String text)
        {
            PluginDelegate pDelegate;

            lock (m_EventLock)
            {
                // The list is copied under the lock and invoked outside it, so handlers run
                // without holding the shared lock and may add or remove handlers. They see the
                // list as it was at this moment. A handler that throws stops the rest of the
                // chain, and its exception reaches the caller.
                pDelegate = m_pluginDelegate;

                // make sure we get the last values fired in case the user pairs to an object later
                this.m_lastData = text;
            }

            // fire the event if it's valid
            if (pDelegate != null)
                pDelegate(text);
        }
        #endregion
    }
}
