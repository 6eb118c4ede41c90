/*
 * Does the same translation as EnergyBusAdapter, but binds the native "ebemtas" library and
 * reports its own AdapterName. SendInput encodes a model input as a UTF-8 command string ending in
 * ";OUTPUT" and passes it to ApplyInput. ReceiveAction decodes the library's reply into
 * Quiescence, an Input action or an Output action depending on its text. The constructor calls
 * InitialiseAdapter with the timeout, Reset calls StartAdapter, and Stop and Shutdown forward to
 * the library. Unlike EnergyBusAdapter, the encoding step looks at the label only, not the IoType.
 */
using System;
using Pelrifen.Exploration;
using System.Text;
using System.Runtime.InteropServices;

namespace Pelrifen.ModelBasedTesting
{
    public class EnergyBusAdapterCustomEmtas : IAdapter
    {
        /// <summary>
        /// Stored copy of the constructor's timeout; the native library receives the same value as
        /// an IntPtr.
        /// </summary>
        private int quiescenceTimeout;

        /// <summary>
        /// The P/Invoke declarations are static, so all instances share the one loaded "ebemtas"
        /// library; the Cdecl convention must agree with the library's exports.
        /// </summary>
        [DllImport("ebemtas", CallingConvention = CallingConvention.Cdecl)]
        public static extern void InitialiseAdapter(IntPtr quiescenceTimeout);

        [DllImport("ebemtas", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StartAdapter();

        [DllImport("ebemtas", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ShutdownAdapter();

        [DllImport("ebemtas", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopAdapter();

        /// <summary>
        /// Takes a byte pointer and an explicit length, because the UTF-8 bytes from GetBytes carry
        /// no terminating zero.
        /// </summary>
        [DllImport("ebemtas", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ApplyInput(byte[] inputBytes, IntPtr inputSize);

        /// <summary>
        /// With [In, Out], the library's writes into the array are copied back to the managed side;
        /// the Int32 result is the number of meaningful bytes.
        /// </summary>
        [DllImport("ebemtas", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ReceivePerformedAction([In, Out] byte[] outputBytes);

        public string AdapterName
        {
            get { return "EnergyBusAdapterCustomEmtas"; }
        }

        public EnergyBusAdapterCustomEmtas(int quiescenceTimeout)
        {
            // The native side is initialised once here, before any Reset on this instance calls
            // StartAdapter.
            Console.WriteLine("Motest: Initializing Adapter.");
            // The int timeout is widened to pointer size for the call; a value of 500 arrives as
            // 500.
            InitialiseAdapter(new IntPtr(quiescenceTimeout));
            this.quiescenceTimeout = quiescenceTimeout;
        }

        public void SendInput(Action input)
        {
            // Unknown labels throw ArgumentException here, so nothing is sent to the library for
            // them.
            var iutRepresentationOfInput = convertInputActionForIUT(input);
            // Example: valid_lss_set becomes "VALID_LSS_SET;OUTPUT", which is 20 ASCII characters,
            // so an inputSize of 20.
            var inputBytes = Encoding.UTF8.GetBytes(iutRepresentationOfInput);
            var sizeInBytes = inputBytes.Length;
            var inputSize = new IntPtr(sizeInBytes);
            ApplyInput(inputBytes, inputSize);
        }

        public Action ReceiveAction()
        {
            // Up to 1024 bytes of reply land here; only the first readBytes of them are the reply.
            byte[] outputDataBytes = new byte[1024];
            int readBytes = ReceivePerformedAction(outputDataBytes);
            // Copying just readBytes bytes drops the zeroed remainder of the buffer, which would
            // otherwise break the exact string matches below.
            byte[] outputBytes = new byte[readBytes];
            for (int i = 0; i < readBytes; i++) {
                outputBytes[i] = outputDataBytes[i];
            }
            string actionFromIut = Encoding.UTF8.GetString(outputBytes);
            // This must run before the suffix test: "TIMEOUT;INPUT" is not in the status-word
            // table and would make convertOutputActionForModel throw.
            if (actionFromIut.Equals("TIMEOUT;INPUT")) {
                return new Quiescence();
            } else if (actionFromIut.EndsWith("OUTPUT", StringComparison.Ordinal)) {
                // An OUTPUT suffix marks one of the command strings SendInput produces, so it maps
                // back to the model's Input action.
                return convertInputActionForModel(actionFromIut);
            } else {
                // Any other text has to be a status-word string, otherwise ArgumentException is
                // thrown.
                return convertOutputActionForModel(actionFromIut);
            }
        }

        public void Shutdown()
        {
            ShutdownAdapter();
        }

        /// <summary>
        /// Stop only forwards to the library; the stored timeout is this class's only state.
        /// </summary>
        public void Stop()
        {
            StopAdapter();
        }

        /// <summary>
        /// Restarts the native side; the timeout set in the constructor is not re-sent.
        /// </summary>
        public void Reset()
        {
            StartAdapter();
        }

        private Action convertInputActionForModel(string inputAction)
        {
            // Mirrors convertInputActionForIUT string for string, so "EBC_ABSENCE;OUTPUT" yields
            // the Input action ebc_absence; an unlisted string throws ArgumentException with that
            // string as the message.
            string actionString = "";
            switch (inputAction)
            {
                case "ENERGYBUS_PLUG CONNECTED;OUTPUT":
                    actionString = "energybus_connected";
                    break;
                case "ENERGYBUS_PLUG DISCONNECTED;OUTPUT":
                    actionString = "energybus_disconnected";
                    break;
                case "VALID_LSS_SET;OUTPUT":
                    actionString = "valid_lss_set";
                    break;
                case "NMT_CONTROL RESET_NODE;OUTPUT":
                    actionString = "nmt_reset_node";
                    break;
                case "NMT_CONTROL RESET_COMMUNICATION;OUTPUT":
                    actionString = "nmt_reset_communication";
                    break;
                case "LEAVE_NMT_OPERATIONAL;OUTPUT":
                    actionString = "leave_nmt_state_operational";
                    break;
                case "EBC_ABSENCE;OUTPUT":
                    actionString = "ebc_absence";
                    break;
                case "UPDATE_CONTROL_WORD ENTER_LIMITING;OUTPUT":
                    actionString = "update_cw_enter_limiting";
                    break;
                case "UPDATE_CONTROL_WORD ENTER_CONNECTED;OUTPUT":
                    actionString = "update_cw_enter_connected";
                    break;
                case "UPDATE_CONTROL_WORD ENTER_DISCONNECTED;OUTPUT":
                    actionString = "update_cw_enter_disconnected";
                    break;
                case "UPDATE_CONTROL_WORD ENTER_OPERATING;OUTPUT":
                    actionString = "update_cw_enter_operating";
                    break;
                case "UPDATE_CONTROL_WORD ENTER_OPERATING_ACT;OUTPUT":
                    actionString = "update_cw_enter_operating_act";
                    break;
                case "UPDATE_CONTROL_WORD ENTER_OPERATING_PAS;OUTPUT":
                    actionString = "update_cw_enter_operating_pas";
                    break;
                default:
                    throw new ArgumentException(inputAction);
            }

            return new Action(actionString, IoType.Input);
        }

        private string convertInputActionForIUT(Action inputAction)
        {
            // Maps by label alone, so any Action whose label appears below is encoded whatever its
            // IoType; other labels throw ArgumentException.
            string actionString = "";
            switch (inputAction.Label)
            {
                case "energybus_connected":
                    actionString = "ENERGYBUS_PLUG CONNECTED;OUTPUT";
                    break;
                case "energybus_disconnected":
                    actionString = "ENERGYBUS_PLUG DISCONNECTED;OUTPUT";
                    break;
                case "valid_lss_set":
                    actionString = "VALID_LSS_SET;OUTPUT";
                    break;
                case "nmt_reset_node":
                    actionString = "NMT_CONTROL RESET_NODE;OUTPUT";
                    break;
                case "nmt_reset_communication":
                    actionString = "NMT_CONTROL RESET_COMMUNICATION;OUTPUT";
                    break;
                case "leave_nmt_state_operational":
                    actionString = "LEAVE_NMT_OPERATIONAL;OUTPUT";
                    break;
                case "ebc_absence":
                    actionString = "EBC_ABSENCE;OUTPUT";
                    break;
                case "update_cw_enter_operating":
                    actionString = "UPDATE_CONTROL_WORD ENTER_OPERATING;OUTPUT";
                    break;
                case "update_cw_enter_operating_pas":
                    actionString = "UPDATE_CONTROL_WORD ENTER_OPERATING_PAS;OUTPUT";
                    break;
                case "update_cw_enter_limiting":
                    actionString = "UPDATE_CONTROL_WORD ENTER_LIMITING;OUTPUT";
                    break;
                case "update_cw_enter_connected":
                    actionString = "UPDATE_CONTROL_WORD ENTER_CONNECTED;OUTPUT";
                    break;
                case "update_cw_enter_disconnected":
                    actionString = "UPDATE_CONTROL_WORD ENTER_DISCONNECTED;OUTPUT";
                    break;
                case "update_cw_enter_operating_act":
                    actionString = "UPDATE_CONTROL_WORD ENTER_OPERATING_ACT;OUTPUT";
                    break;
                default:
                    throw new ArgumentException(inputAction.Label);
            }

            return actionString;
        }


        /// <summary>
        /// Output labels carry no "!" suffix, as in EnergyBusAdapter.
        /// </summary>
        private Action convertOutputActionForModel(string outputAction)
        {
            // A "STATUS_WORD_CHANGED FSA_STATE_...;INPUT" string becomes the matching sw_changed_
            // Output action, so "STATUS_WORD_CHANGED FSA_STATE_OPERATING;INPUT" gives
            // sw_changed_operating; unlisted strings throw.
            Action action = null;
            switch (outputAction)
            {
                case "STATUS_WORD_CHANGED FSA_STATE_DISCONNECTED;INPUT":
                    action = new Action("sw_changed_disconnected", IoType.Output);
                    break;
                case "STATUS_WORD_CHANGED FSA_STATE_CONNECTED;INPUT":
                    action = new Action("sw_changed_connected", IoType.Output);
                    break;
                case "STATUS_WORD_CHANGED FSA_STATE_COMPATIBILITY_CHECK;INPUT":
                    action = new Action("sw_changed_compatibility_check", IoType.Output);
                    break;
                case "STATUS_WORD_CHANGED FSA_STATE_LIMITING;INPUT":
                    action = new Action("sw_changed_limiting", IoType.Output);
                    break;
                case "STATUS_WORD_CHANGED FSA_STATE_OPERATING;INPUT":
                    action = new Action("sw_changed_operating", IoType.Output);
                    break;
                case "STATUS_WORD_CHANGED FSA_STATE_MASTERLESS_OPERATING;INPUT":
                    action = new Action("sw_changed_masterless_operating", IoType.Output);
                    break;
                default:
                    throw new ArgumentException(outputAction);
            }

            return action;
        }
    }
}
