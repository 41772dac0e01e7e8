/*
 * Acts as the central event hub, with one event per application notification: messages, network
 * errors, protocol notices, contact dialogs, configuration and plugin start-up. Producers call the
 * matching lowercase on* method. Each of those hands its eventdata to PostMessage, which invokes
 * every subscriber in turn on the caller's thread. The two message entry points first cast
 * eventdata to dalreNorMessage and skip empty text. After handlers run, they check DropMessage,
 * which any handler can set, before moving on to the follow-up event. One instance is shared as
 * Global.NotifyQueue.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using dalreNor.Controls;

namespace dalreNor.Core
{
    #region Queue
    public class dalreNorNotifyQueue
    {

        /// <summary>
        /// Each event keeps its handlers in a private delegate field instead of a field-like event.
        /// That lets PostMessage read the invocation list directly, while outside code can still
        /// only add and remove handlers.
        /// </summary>
        private dalreNorEvent OnIncomingMessageEvent;
        private dalreNorEvent OnReceiveMessageEvent;
        private dalreNorEvent OnSendingMessageEvent;
        private dalreNorEvent OnOutgoingMessageEvent;
        private dalreNorEvent OnNetworkErrorEvent;
        private dalreNorEvent OnProtocolNotifyEvent;
        private dalreNorEvent OnContactChangeStatusEvent;
        private dalreNorEvent OnCreateContactDialogEvent;
        private dalreNorEvent OnAfterCreateContactDialogEvent;
        private dalreNorEvent OnCloseContactDialogEvent;
        private dalreNorEvent OnAddContactEvent;
        private dalreNorEvent OnReloadConfigEvent;
        private dalreNorEvent OnAfterInitPluginsEvent;
        private dalreNorEvent OnAfterLoadConfigEvent;

        public event dalreNorEvent OnIncomingMessage
        {
            add { OnIncomingMessageEvent += value; }
            remove { OnIncomingMessageEvent -= value; }
        }

        public event dalreNorEvent OnReceiveMessage
        {
            add { OnReceiveMessageEvent += value; }
            remove { OnReceiveMessageEvent -= value; }
        }

        public event dalreNorEvent OnSendingMessage
        {
            add { OnSendingMessageEvent += value; }
            remove { OnSendingMessageEvent -= value; }
        }

        public event dalreNorEvent OnOutgoingMessage
        {
            add { OnOutgoingMessageEvent += value; }
            remove { OnOutgoingMessageEvent -= value; }
        }

        public event dalreNorEvent OnNetworkError
        {
            add { OnNetworkErrorEvent += value; }
            remove { OnNetworkErrorEvent -= value; }
        }

        public event dalreNorEvent OnProtocolNotify
        {
            add { OnProtocolNotifyEvent += value; }
            remove { OnProtocolNotifyEvent -= value; }
        }

        public event dalreNorEvent OnContactChangeStatus
        {
            add { OnContactChangeStatusEvent += value; }
            remove { OnContactChangeStatusEvent -= value; }
        }

        public event dalreNorEvent OnCreateContactDialog
        {
            add { OnCreateContactDialogEvent += value; }
            remove { OnCreateContactDialogEvent -= value; }
        }

        public event dalreNorEvent OnAfterCreateContactDialog
        {
            add { OnAfterCreateContactDialogEvent += value; }
            remove { OnAfterCreateContactDialogEvent -= value; }
        }

        public event dalreNorEvent OnCloseContactDialog
        {
            add { OnCloseContactDialogEvent += value; }
            remove { OnCloseContactDialogEvent -= value; }
        }

        public event dalreNorEvent OnAddContact
        {
            add { OnAddContactEvent += value; }
            remove { OnAddContactEvent -= value; }
        }

        public event dalreNorEvent OnReloadConfig
        {
            add { OnReloadConfigEvent += value; }
            remove { OnReloadConfigEvent -= value; }
        }

        public event dalreNorEvent OnAfterInitPlugins
        {
            add { OnAfterInitPluginsEvent += value; }
            remove { OnAfterInitPluginsEvent -= value; }
        }

        public event dalreNorEvent OnAfterLoadConfig
        {
            add { OnAfterLoadConfigEvent += value; }
            remove { OnAfterLoadConfigEvent -= value; }
        }

        #region PostMessage
        /// <summary>
        /// Calls each handler one at a time, in subscription order, so an exception from one is
        /// logged and the rest still run. A null target means no subscribers, and the call returns
        /// at once. The catch logs through Global.Config, so Config must already exist.
        /// </summary>
        private void PostMessage(object eventdata, dalreNorEvent target)
        {
            if (target == null)
                return;

            dalreNorEvent Event;
            foreach (Delegate d in target.GetInvocationList())
            {
                Event = (dalreNorEvent)d;
                try
                {
                    // Every handler receives the same eventdata object, so changes one handler
                    // makes, such as setting DropMessage, are visible to the handlers after it and
                    // to the caller.
                    Event.Invoke(eventdata);
                }
                catch (Exception e)
                {
                    Global.Config.ALog(e.Message);
                }
            }
        }
        #endregion

        //Event Methods

        /// <summary>
        /// Обработка входящего сообщения.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onIncomingMessage(Object eventdata)
        {
            // The cast throws if eventdata is not an dalreNorMessage. A null eventdata fails at
            // msgtext.
            dalreNorMessage message = (dalreNorMessage)eventdata;

            // A null msgtext does not equal String.Empty, so such a message still goes on to the
            // handlers.
            if (message.msgtext == String.Empty)
                return;

            // DropMessage is read only after all incoming handlers have run. Any one of them can
            // therefore cancel delivery, and no later handler can undo that.
            PostMessage(eventdata, OnIncomingMessageEvent); //посылает аргумент всем кто сообщил о том что нужно принять входящее сообщение и показать его

            if (message.DropMessage) //если любое из сообщений (обработчиков) неполучили или не обработали сообщения
                return;

            onReceiveMessage(message); //в случае успешной обработки входящего сообщения вызываем событие onReceiveMessage
        }

        /// <summary>
        /// Обработка доставленного сообщения.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onReceiveMessage(Object eventdata)
        {
            // Reached from onIncomingMessage for every message that survives, and it can also be
            // called directly. It does no cast or checks, so eventdata can be anything the receive
            // handlers accept.
            PostMessage(eventdata, OnReceiveMessageEvent);
        }

        /// <summary>
        /// Обработка отправки исходящего сообщения.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onSendingMessage(Object eventdata)
        {
            // Follows the same steps as onIncomingMessage: an invalid cast or a null eventdata
            // throws here, before any handler runs.
            dalreNorMessage message = (dalreNorMessage)eventdata;

            if (message.msgtext == String.Empty)
                return;

            PostMessage(eventdata, OnSendingMessageEvent);

            if (message.DropMessage)
                return;

            // The outgoing event fires before the counter is incremented, so outgoing handlers
            // that read Global.OutgoingMsgCount see the value from before this message.
            onOutgoingMessage(message);
            Global.OutgoingMsgCount++;
        }

        /// <summary>
        /// Обработка отправленного сообщения.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onOutgoingMessage(Object eventdata)
        {
            // Like onReceiveMessage, this passes eventdata through unchecked when called directly.
            PostMessage(eventdata, OnOutgoingMessageEvent);
        }

        /// <summary>
        /// Сетевая ошибка.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onNetworkError(Object eventdata)
        {
            // This and the remaining on* methods forward eventdata unchanged and unchecked. The
            // type of eventdata is a contract between each producer and its subscribers.
            PostMessage(eventdata, OnNetworkErrorEvent);
        }

        /// <summary>
        /// Уведомление от протокола.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onProtocolNotify(Object eventdata)
        {
            PostMessage(eventdata, OnProtocolNotifyEvent);
        }

        /// <summary>
        /// Изменился статус контакта.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onContactChangeStatus(Object eventdata)
        {
            PostMessage(eventdata, OnContactChangeStatusEvent);
        }

        /// <summary>
        /// Создать окно контакта.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onCreateContactDialog(Object eventdata)
        {
            PostMessage(eventdata, OnCreateContactDialogEvent);
        }

        /// <summary>
        /// Трига после создания окна.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onAfterCreateContactDialog(Object eventdata)
        {
            PostMessage(eventdata, OnAfterCreateContactDialogEvent);
        }

        /// <summary>
        /// Закрыть окно контакта.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onCloseContactDialog(Object eventdata)
        {
            PostMessage(eventdata, OnCloseContactDialogEvent);
        }

        /// <summary>
        /// Добавить контакт в лист контактов.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onAddContact(Object eventdata)
        {
            PostMessage(eventdata, OnAddContactEvent);
        }

        /// <summary>
        /// Перезагрузка конфигурации.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onReloadConfig(Object eventdata)
        {
            PostMessage(eventdata, OnReloadConfigEvent);
        }

        /// <summary>
        /// Конец загрузки плагинов.
        /// </summary>
        /// <param name="eventdata"></param>
        public void onAfterInitPlugins(Object eventdata)
        {
            // dalreNorPluginLoader.LoadPlugins2 raises this with null eventdata once its loading
            // pass ends, including when the plugin folder is empty or missing.
            PostMessage(eventdata, OnAfterInitPluginsEvent);
        }

        /// <summary>
        /// После загрузки конфигурации
        /// </summary>
        /// <param name="eventdata"></param>
        public void onAfterLoadConfig(Object eventdata)
        {
            // Forwards to OnAfterLoadConfig subscribers, passing eventdata through without
            // checking it.
            PostMessage(eventdata, OnAfterLoadConfigEvent);
        }
    }
    #endregion
}
