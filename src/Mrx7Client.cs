/*
 * Runs a line-based text control session with a networked device over a transport the host owns:
 * commands leave through OnTx, and each received reply comes back through parseData. doConnect
 * sends "devstatus runmode", and in mrxParseData each OK reply sends the next scpmode setting,
 * until the keepalive reply marks the link connected and asks for device info and the current
 * preset. Four CTimers share the connection state: the connect timer repeats the run-mode query
 * every 15 s until normal mode is reported, and the keepalive timer sends an empty line every 8 s
 * and arms a 2 s no-answer timer that any reply cancels. The busy timer raises OnBusy and then
 * OnIdle around polls. Every delegate is invoked without a null check, so the host must assign all
 * of them before calling initialize or doConnect.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace Yamaha_Mrx7_V._1._2._0
{
    public class Mrx7Client
    {
        public delegate void ErrorHandler(SimplSharpString errMsg);
        public ErrorHandler OnError { get; set; }

        public delegate void MsgHandler(SimplSharpString statusMsg);
        public MsgHandler OnMessage { get; set; }

        public delegate void connectHandler();
        public connectHandler OnConnect { get; set; }

        public delegate void disconnectHandler();
        public disconnectHandler OnDisconnect { get; set; }

        public delegate void valueHandler(ushort index, ushort value);
        public valueHandler OnValueChange { get; set; }

        public delegate void txHandler(SimplSharpString sendString);
        public txHandler OnTx { get; set; }

        public delegate void busyHandler();
        public busyHandler OnBusy { get; set; }

        public delegate void idleHandler();
        public idleHandler OnIdle { get; set; }

        public delegate void presetHandler(ushort preset);
        public presetHandler OnPreset { get; set; }

        public delegate void infoHandlerProtocolVersion(SimplSharpString sendString);
        public infoHandlerProtocolVersion OnProtVersion { get; set; }

        public delegate void infoHandlerParamSetVersion(SimplSharpString sendString);
        public infoHandlerParamSetVersion OnParamVersion { get; set; }

        public delegate void infoHandlerSerialNumber(SimplSharpString sendString);
        public infoHandlerSerialNumber OnSerialNmbr { get; set; }

        public delegate void infoHandlerDeviceId(SimplSharpString sendString);
        public infoHandlerProtocolVersion OnDeviceId { get; set; }


        const int CONNECT_TIMER = 15000; // 15 sec.
        const int KEEPALIVE_TIMER = 8000; // 8 sec.
        /// <summary>
        /// Measured from each keepalive send; if no line of any kind arrives within this window,
        /// noAnswerTimerEvent drops the link.
        /// </summary>
        const int NO_ANSWER_TIMER = 2000; // 2 secs.
        const int BUSY_TIMER = 500; // 0.5 secs.

        private CTimer connectTimer;
        private CTimer keepaliveTimer;
        private CTimer noAnswerTimer;
        private CTimer busyTimer;

        private ushort newPreset;
        /// <summary>
        /// Slot 0 is never read; slots 1..Length-1 match MTX:Index_ numbers, and a value of 1
        /// enables polling. For example, {0,1,0,1} polls indices 1 and 3.
        /// </summary>
        private ushort[] channelPollEnable;

        /// <summary>
        /// Set by doConnect and cleared by doDisconnect; noAnswerTimerEvent checks it to decide
        /// whether a lost link restarts the handshake.
        /// </summary>
        bool connecting;
        /// <summary>
        /// True only between the keepalive handshake reply and the next disconnect. It gates setn,
        /// getn, ssrecall and the parsing of parameter replies.
        /// </summary>
        bool isConnected;
        bool autoPoll;

        #region mrx TCP Commands

        /// <summary>
        /// Each command is terminated with a newline before the host transmits it.
        /// </summary>
        private void mrxSend(string msg)
        {
            msg += "\n";
            OnTx(msg);
        }

        private void mrxSendKeepAlive()
        {
            // Sends just the newline terminator; any reply to it reaches mrxParseData, which
            // cancels the no-answer timer.
            mrxSend("");
        }

        private void mrxSendRunMode()
        {
            mrxSend("devstatus runmode");
        }

        private void mrxSetNormalizedMode()
        {
            mrxSend("scpmode valuetype normalized");
        }

        private void mrxSetResolution()
        {
            // Sets the resolution that mrxParseParameter parses into a ushort; its OK reply
            // triggers mrxSetKeepAlive.
            mrxSend("scpmode resolution 65535");
        }

        private void mrxSetKeepAlive()
        {
            // Last handshake request; its reply, matched on "OK scpmode keepalive", completes the
            // connection.
            mrxSend("scpmode keepalive 10000");
        }

        private void mrxSetParameter(ushort index, ushort value)
        {
            // For example, index 5 and value 32768 produce "setn MTX:Index_5 0 0 32768".
            if (isConnected)
                mrxSend("setn MTX:Index_" + index + " 0 0 " + value);
        }

        private void mrxGetParameter(ushort index)
        {
            if (isConnected)
                mrxSend("getn MTX:Index_" + index + " 0 0");
        }

        private void mrxSetPreset()
        {
            // Recalls whatever setNewPreset stored last, which is 0 if it was never called.
            if (isConnected)
                mrxSend("ssrecall " + newPreset);
        }

        private void mrxGetPreset()
        {
            mrxSend("sscurrent");
        }

        /// <summary>
        /// The five queries go out back to back; replies are routed by their content, not their
        /// order.
        /// </summary>
        private void mrxGetInfo()
        {
            mrxSend("devinfo protocolver");
            mrxSend("devinfo paramsetver");
            mrxSend("devinfo serialno");
            mrxSend("devinfo deviceid");
            mrxSend("sscurrent");
        }

        /// <summary>
        /// Pushes empty strings and preset 0 so that host displays do not keep values from the lost
        /// session.
        /// </summary>
        private void mrxClearInfo()
        {
            OnProtVersion("");
            OnParamVersion("");
            OnSerialNmbr("");
            OnDeviceId("");
            OnPreset(0);
        }

        /// <summary>
        /// Requires setPollArray first, since the array is read without a null check. The loop runs
        /// from 1 to Length-1 inclusive. Polls are only sent while connected, but the busy signal
        /// fires either way.
        /// </summary>
        private void mrxPollChannels()
        {
            startBusyTimer();
            int numElements = channelPollEnable.Length - 1;
            for (ushort i = 1; i <= numElements; i++)
            {
                if (channelPollEnable[i] == 1)
                {
                    mrxGetParameter(i);
                }
            }
        }

        /// <summary>
        /// OnConnect is raised before keepalives start, so the first keepalive goes out 8 s later.
        /// </summary>
        private void mrxSetConnected()
        {
            isConnected = true;
            OnConnect();
            startKeepaliveTimer();
        }

        /// <summary>
        /// Also stops keepalives, so a dead link is not probed again until the handshake completes
        /// once more.
        /// </summary>
        private void mrxSetDisconnected()
        {
            isConnected = false;
            OnDisconnect();
            mrxClearInfo();
            stopKeepaliveTimer();
        }

        /// <summary>
        /// Stops all three link timers; the busy timer is left to expire by itself.
        /// </summary>
        private void mrxDoDisconnect()
        {
            OnMessage("Stop Connection...");
            stopConnectTimer();
            stopKeepaliveTimer();
            stopNoAnswerTimer();
            mrxSetDisconnected();
        }

        /// <summary>
        /// The run-mode query is sent now and repeated by the connect timer until mrxParseRunMode
        /// sees "normal".
        /// </summary>
        private void mrxDoConnect()
        {
            OnMessage("Starting Connection...");
            mrxSendRunMode();
            startConnectTimer();
        }

        #endregion

        #region TIMERS

        private void startConnectTimer()
        {
            if (connectTimer != null)
            {
                connectTimer.Reset(CONNECT_TIMER, CONNECT_TIMER);
                return;
            }
            // The constructor with only a due time fires once; the Reset with a period makes the
            // timer repeat every 15 s.
            connectTimer = new CTimer(connectTimerEvent, CONNECT_TIMER);
            connectTimer.Reset(CONNECT_TIMER, CONNECT_TIMER);
        }

        private void stopConnectTimer()
        {
            if (connectTimer != null)
            {
                connectTimer.Stop();
            }
        }

        private void connectTimerEvent(object o)
        {
            mrxSendRunMode();
        }


        private void startKeepaliveTimer()
        {
            if (keepaliveTimer != null)
            {
                keepaliveTimer.Reset(KEEPALIVE_TIMER, KEEPALIVE_TIMER);
                return;
            }
            keepaliveTimer = new CTimer(keepaliveTimerEvent, KEEPALIVE_TIMER);
            keepaliveTimer.Reset(KEEPALIVE_TIMER, KEEPALIVE_TIMER);
        }

        private void stopKeepaliveTimer()
        {
            if (keepaliveTimer != null)
            {
                keepaliveTimer.Stop();
            }
        }

        /// <summary>
        /// The no-answer timer is armed before the keepalive goes out, so even an immediate reply
        /// cancels it.
        /// </summary>
        private void keepaliveTimerEvent(object o)
        {
            startNoAnswerTimer();
            mrxSendKeepAlive();
        }


        private void startNoAnswerTimer()
        {
            if (noAnswerTimer != null)
            {
                // A single-argument Reset makes this a one-shot countdown, restarted on each
                // keepalive.
                noAnswerTimer.Reset(NO_ANSWER_TIMER);
                return;
            }
            noAnswerTimer = new CTimer(noAnswerTimerEvent, NO_ANSWER_TIMER);
        }

        private void stopNoAnswerTimer()
        {
            if (noAnswerTimer != null)
                noAnswerTimer.Stop();
        }

        /// <summary>
        /// On silence, this reports the disconnect and, if the host still wants a link, restarts
        /// run-mode polling.
        /// </summary>
        private void noAnswerTimerEvent(object o)
        {
            mrxSetDisconnected();
            stopNoAnswerTimer();
            if (connecting)
            {
                mrxSendRunMode();
                startConnectTimer();
            }
        }

        /// <summary>
        /// OnBusy is raised on every call, and the reset extends the window: calls at 0 ms and 300
        /// ms give OnIdle at 800 ms.
        /// </summary>
        private void startBusyTimer()
        {
            OnBusy();
            if (busyTimer != null)
            {
                busyTimer.Reset(BUSY_TIMER);
                return;
            }
            busyTimer = new CTimer(busyTimerEvent, BUSY_TIMER);
        }

        /// <summary>
        /// OnIdle is raised even if the client was not busy.
        /// </summary>
        private void stopBusyTimer()
        {
            OnIdle();
            if (busyTimer != null)
                busyTimer.Stop();
        }

        private void busyTimerEvent(object o)
        {
            stopBusyTimer();
        }

        #endregion

        #region INTERPRETER

        private void mrxParseProtocolVersion(string data)
        {
            // Removes the echoed command prefix and all double quotes, then trims, leaving only
            // the reported text.
            data = data.Replace("OK devinfo protocolver", "").Replace("\"", "").Trim();
            OnProtVersion(data);
        }

        private void mrxParseParamsetVersion(string data)
        {
            data = data.Replace("OK devinfo paramsetver", "").Replace("\"", "").Trim();
            OnParamVersion(data);
        }

        private void mrxParseSerialNo(string data)
        {
            data = data.Replace("OK devinfo serialno", "").Replace("\"", "").Trim();
            OnSerialNmbr(data);
        }

        private void mrxParseDeviceID(string data)
        {
            data = data.Replace("OK devinfo deviceid", "").Replace("\"", "").Trim();
            OnDeviceId(data);
        }

        private void mrxParseCurrentPreset(string data)
        {
            // Keeps only digits, so "NOTIFY sscurrent 3" yields 3. Any other digits on the line
            // would be concatenated into the number.
            data = Regex.Replace(data, "[^0-9]", "");
            ushort preset = ushort.Parse(data);
            OnPreset(preset);
            // After a preset change with auto-poll on, every enabled channel is re-read so the
            // host values match the new preset.
            if (autoPoll)
                mrxPollChannels();
        }

        /// <summary>
        /// Only "normal" advances the handshake. In update or emergency mode an error is reported
        /// and the connect timer keeps resending the query.
        /// </summary>
        private void mrxParseRunMode(string data)
        {
            if (data.Contains("normal"))
            {
                OnMessage("Mrx is in Normal Mode !!!");
                startBusyTimer();
                stopConnectTimer();
                mrxSetNormalizedMode();
            }
            if (data.Contains("update"))
            {
                OnError("Mrx is in Update Mode !!!");
            }
            if (data.Contains("emergency"))
            {
                OnError("Mrx is in Emergency Mode !!!");
            }
        }

        private void mrxParseParameter(string data)
        {
            if (isConnected)
            {
                // Cuts at the first '_', which in these replies follows "MTX:Index". For example,
                // "OK getn MTX:Index_12 0 0 40000" becomes "12 0 0 40000" and yields index 12,
                // value 40000.
                data = data.Substring(data.IndexOf('_') + 1);
                string[] param = data.Trim().Split(' ');
                ushort index = 0;
                ushort value = 0;
                try
                {
                    index = ushort.Parse(param[0]);
                }
                catch
                { }
                try
                {
                    // A value token that does not parse as a ushort is clamped: one with a minus
                    // sign becomes 0, any other becomes 65535.
                    value = ushort.Parse(param[3]);
                }
                catch
                {
                    if (param[3].Contains("-"))
                        value = 0;
                    else
                        value = 65535;
                }
                OnValueChange(index, value);
            }
        }

        private void mrxParseData(string data)
        {
            stopNoAnswerTimer();
            // The "setn"/"getn" checks and the "set"/"get" ones are exclusive, as a line containing
            // "setn MTX:Index" never contains "set MTX:Index". Every received line first cancels the
            // no-answer timer, so any reply counts as proof the link is alive.
            if (data.Contains("OK setn MTX:Index") | data.Contains("OKm setn MTX:Index") | data.Contains("OK getn MTX:Index") | data.Contains("NOTIFY setn MTX:Index")) // set, getn answer
            {
                mrxParseParameter(data);
                return;
            }
            // Replies to the non-normalized set and get commands re-send the normalized mode. That
            // repeats the resolution and keepalive steps, and the keepalive reply calls
            // mrxSetConnected and mrxGetInfo again.
            if (data.Contains("OK set MTX:Index") | data.Contains("OKm set MTX:Index") | data.Contains("OK get MTX:Index") | data.Contains("NOTIFY set MTX:Index"))
            {
                mrxSetNormalizedMode();
                return;
            }
            if (data.Contains("OK sscurrent") | data.Contains("NOTIFY sscurrent"))
            {
                mrxParseCurrentPreset(data);
                return;
            }
            if (data.Contains("OK devstatus runmode")) // when connection success 
            {
                mrxParseRunMode(data);
                return;
            }
            if (data.Contains("OK scpmode valuetype normalized"))
            {
                mrxSetResolution();
                return;
            }
            if (data.Contains("OK scpmode resolution 65535"))
            {
                mrxSetKeepAlive();
                return;
            }
            // The keepalive OK is the last step of the chain started in mrxParseRunMode.
            if (data.Contains("OK scpmode keepalive")) // every device handshake correctly!
            {
                mrxSetConnected();
                mrxGetInfo();
                return;
            }
            if (data.Contains("OK devinfo protocolver"))
            {
                mrxParseProtocolVersion(data);
                return;
            }
            if (data.Contains("OK devinfo paramsetver"))
            {
                mrxParseParamsetVersion(data);
                return;
            }
            if (data.Contains("OK devinfo serialno"))
            {
                mrxParseSerialNo(data);
                return;
            }
            if (data.Contains("OK devinfo deviceid"))
            {
                mrxParseDeviceID(data);
                return;
            }
            // While the device reports synchronization, the busy signal is raised. The 500 ms busy
            // timer still runs, so OnIdle can come before the "inactive" notice.
            if (data.Contains("NOTIFY event MTX:SynchronizationSetStatus \"active\""))
            {
                 startBusyTimer();
                return;
            }
            if (data.Contains("NOTIFY event MTX:SynchronizationSetStatus \"inactive\""))
            {
                stopBusyTimer();
            }
        }

        #endregion
 
        #region PUBLIC FUNCTIONS

        /// <summary>
        /// Raises OnDisconnect and clears the info outputs so the host starts from a known state.
        /// </summary>
        public void initialize()
        {
            mrxSetDisconnected();
        }

        public void setPollArray(ushort[] channelPollEnable)
        {
            // Stores the caller's array reference, so later changes by the caller affect the next
            // poll.
            this.channelPollEnable = channelPollEnable;
        }

        public void doConnect()
        {
            connecting = true;
            mrxDoConnect();
        }

        public void doDisconnect()
        {
            connecting = false;
            mrxDoDisconnect();
        }

        /// <summary>
        /// Polls only the channels whose slots are set to 1 in the array given to setPollArray.
        /// </summary>
        public void doPoll()
        {
            mrxPollChannels();
        }

        public void setValue(ushort index, ushort value)
        {
            mrxSetParameter(index, value);
        }

        public void setAutoPoll(ushort state) 
        { 
            // Any value other than 1 turns auto-poll off.
            if (state == 1)
                autoPoll = true;
            else
                autoPoll = false;
        }

        /// <summary>
        /// Expects one reply line per call, since only the first matching branch in mrxParseData
        /// runs.
        /// </summary>
        public void parseData(string data)
        {
            mrxParseData(data);
        }

        public void setNewPreset(ushort preset)
        {
            newPreset = preset;
        }

        /// <summary>
        /// Does nothing unless the handshake has completed.
        /// </summary>
        public void recallPreset()
        {
            mrxSetPreset();
        }

        #endregion
    }
    
}
