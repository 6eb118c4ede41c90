/*
 * Connects the test run to the native "eb" library that drives the system under test, translating
 * between model actions and the semicolon-delimited strings the library exchanges. Model inputs
 * become UTF-8 strings ending in ";OUTPUT" and go to ApplyInput. ReceiveAction reads the library's
 * next string and turns it back into a model Action: "TIMEOUT;INPUT" becomes Quiescence, strings
 * ending in OUTPUT become Input actions, and anything else must be a status-word string that
 * becomes an Output action. The constructor initialises the native side with the quiescence
 * timeout, Reset starts it, and Stop and Shutdown pass straight through to the library.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Pelrifen.ModelBasedTesting
{
    public class EnergyBusAdapter : IAdapter
    {
        /// <summary>
        /// Timeout given to the constructor; the same value is forwarded to the native side through
        /// InitialiseAdapter.
        /// </summary>
        private int quiescenceTimeout;

        /// <summary>
        /// The entry points are static, so every instance of this class drives the one loaded "eb"
        /// library, and the Cdecl convention has to match how the library exports them.
        /// </summary>
        [DllImport("eb", CallingConvention = CallingConvention.Cdecl)]
        public static extern void InitialiseAdapter(IntPtr quiescenceTimeout);

        [DllImport("eb", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StartAdapter();

        [DllImport("eb", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ShutdownAdapter();

        [DllImport("eb", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopAdapter();

        /// <summary>
        /// Receives the UTF-8 bytes of one command and their count; Encoding.GetBytes appends no
        /// terminating zero, so inputSize is the only end marker.
        /// </summary>
        [DllImport("eb", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ApplyInput(byte[] inputBytes, IntPtr inputSize);

        /// <summary>
        /// [In, Out] makes what the library writes into the buffer visible in the managed array;
        /// the returned count is how ReceiveAction cuts the reply out of its 1024-byte buffer.
        /// </summary>
        [DllImport("eb", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ReceivePerformedAction([In, Out] byte[] outputBytes);

        public string AdapterName
        {
            get { return "EnergyBusAdapter"; }
        }

        public EnergyBusAdapter(int quiescenceTimeout)
        {
            // InitialiseAdapter is issued here, so it precedes any StartAdapter call that Reset
            // makes through this instance.
            Console.WriteLine("Motest: Initializing Adapter.");
            // IntPtr carries the int at pointer width, so a timeout of 500 still arrives as 500
            // but as a 64-bit value in a 64-bit process.
            InitialiseAdapter(new IntPtr(quiescenceTimeout));
            this.quiescenceTimeout = quiescenceTimeout;
        }

        public void SendInput(Action input)
        {
            // Throws ArgumentException for a non-input Action or an unknown label before anything
            // reaches the library.
            var iutRepresentationOfInput = convertInputActionForIUT(input);
            // Example: energybus_connected becomes "ENERGYBUS_PLUG CONNECTED;OUTPUT", which is 31
            // ASCII characters, so 31 bytes and an inputSize of 31.
            var inputBytes = Encoding.UTF8.GetBytes(iutRepresentationOfInput);
            var sizeInBytes = inputBytes.Length;
            var inputSize = new IntPtr(sizeInBytes);
            ApplyInput(inputBytes, inputSize);
        }

        public Action ReceiveAction()
        {
            // Scratch buffer the library fills; only the first readBytes bytes belong to the
            // reply.
            byte[] outputDataBytes = new byte[1024];
            int readBytes = ReceivePerformedAction(outputDataBytes);
            // Copying exactly readBytes bytes keeps the zero-filled tail of the buffer out of the
            // decoded string, so the exact-match comparisons below can succeed.
            byte[] outputBytes = new byte[readBytes];
            for (int i = 0; i < readBytes; i++) {
                outputBytes[i] = outputDataBytes[i];
            }
            string actionFromIut = Encoding.UTF8.GetString(outputBytes);
            // The timeout test must come first: "TIMEOUT;INPUT" does not end in OUTPUT and is not
            // in the status-word table, so it would otherwise reach convertOutputActionForModel
            // and throw.
            if (actionFromIut.Equals("TIMEOUT;INPUT")) {
                return new Quiescence();
            } else if (actionFromIut.EndsWith("OUTPUT", StringComparison.Ordinal)) {
                // Strings ending in OUTPUT are the same command strings SendInput writes, so they
                // map back to model Input actions; the ordinal comparison keeps the suffix test
                // independent of culture.
                return convertInputActionForModel(actionFromIut);
            } else {
                // Whatever remains must be one of the six status-word strings, otherwise
                // ArgumentException is thrown.
                return convertOutputActionForModel(actionFromIut);
            }
        }

        public void Shutdown()
        {
            ShutdownAdapter();
        }

        /// <summary>
        /// Stop and Shutdown only forward to the library; the only state this class keeps is the
        /// stored timeout.
        /// </summary>
        public void Stop()
        {
            StopAdapter();
        }

        /// <summary>
        /// Reset restarts the native side with StartAdapter; InitialiseAdapter is called only from
        /// the constructor.
        /// </summary>
        public void Reset()
        {
            StartAdapter();
        }

        private Action convertInputActionForModel(string inputAction)
        {
            // Inverse of convertInputActionForIUT over the same thirteen strings: "NMT_CONTROL
            // RESET_NODE;OUTPUT" gives the Input action nmt_reset_node. Any other string, even one
            // that ends in OUTPUT, throws ArgumentException carrying that string.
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
            // Outputs and internal actions are rejected up front, so SendInput only ever encodes
            // model inputs.
            if (!inputAction.IsInputAction())
            {
                throw new ArgumentException("convertInputActionForIUT may only be called with an \"Action\" of IoType \"Inpu\".");
            }
            // The encoded strings end in ";OUTPUT" even though they are model inputs, and
            // ReceiveAction relies on that suffix to route them back to Input actions.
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


        private Action convertOutputActionForModel(string outputAction)
        {
            // Each status-word string maps to a sw_changed_ label of IoType.Output, so
            // "STATUS_WORD_CHANGED FSA_STATE_LIMITING;INPUT" gives sw_changed_limiting; the
            // string's suffix is the reverse of the model's IoType.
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
