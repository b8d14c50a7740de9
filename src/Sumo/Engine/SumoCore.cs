using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Collections.Generic;
using Sumo.Support.DataManipulation;
using Sumo.Support.Logging;
using Sumo.Support.EventArguments;
using Sumo.Engine.Interfaces;


namespace Sumo.Engine
{
	/// <summary>
	/// Represents a single core of Sumo, including commands,
	/// datacomm callback.
	/// </summary>
	/// <remarks>
	/// Only system exception are thrown. Application exceptions
	/// are stored in <see cref="LastError"/>
	/// </remarks>
	internal class SumoCore : IUnitProvider
	{
		private bool _pendingInit = false;
		private UTF8Encoding _encoding = new UTF8Encoding();
		#region Properties

		/// <summary>
		/// Last error message
		/// </summary>
		public string LastError { get; protected set; }

		/// <summary>
		/// Resets internal error variable (<see cref="LastError"/>).
		/// </summary>
		public void ResetError()
		{
			LastError = "";
		}

		/// <summary>
		/// Core DLL
		/// </summary>
		public string ModelFile { get; protected set; }

		/// <summary>
		/// Delimiter to use to divide names in branches
		/// </summary>
		public string NameSpaceDelimiter
		{
			get
			{
				return _nsdelimit;
			}
			set
			{
				_nsdelimit = value;
			}
		}

		/// <summary>
		/// All variables accessible
		/// </summary>
		public Dictionary<string, Variable> Variables { get; private set; }

		/// <summary>
		/// All Variables delimited by Sumodymbol
		/// </summary>
		public Dictionary<string, Variable> VariablesBySumoSymbols { get; private set; }

		/// <summary>
		/// Raised when the core delivers data
		/// </summary>
		public event EventHandler DataComm;

		/// <summary>
		/// Raised when the simulation has finished
		/// </summary>
		public event EventHandler SimFinished;

		/// <summary>
		/// Raised when messages from the core are available
		/// </summary>
		public event EventHandler<StringEventArgs> CoreMessages;

		/// <summary>
		/// Raised before a command is sent to the core
		/// </summary>
		public event EventHandler<StringEventArgs> BeforeCommandSent;
		#endregion

		#region Construction/Destruction

		/// <summary>
		/// Constructor
		/// </summary>
		public SumoCore()
		{
		}
		#endregion

		#region Internals

		#region csumoC - Content from c++ csumo_c.h
		/// <summary>
		/// Maps each native core handle to its wrapper so the static callbacks, which receive only
		/// the handle, can find the instance that raises events. Entries are added in LoadCore and
		/// removed in LoadCore and CSumo_Destroy.
		/// </summary>
		static private Dictionary<IntPtr, SumoCore> _cores = new Dictionary<IntPtr, SumoCore>();

		/// <summary>
		/// Delegate of unmanaged datacomm callback function
		/// </summary>
		/// <param name="handle">Instance owner</param>
		/// <returns>0 for success</returns>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate int CallBackFunctionC(IntPtr handle);

		/// <summary>
		/// Handle to datacomm callback function
		/// </summary>
		static private CallBackFunctionC _corecallback = null;
		static private CallBackFunctionC _coremessagecallback = null;
    static private CallBackFunctionC _coresimfinishedcallback = null;

		/// <summary>
		/// Delegate of csumo_command_send(_send|_blocked) 
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void csumo_command_f(IntPtr handle, IntPtr command);

		/// <summary>
		/// Delegate of csumo_get_variables 
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate IntPtr csumo_get_variables_f(IntPtr handle, byte delimiter);

		/// <summary>
		/// Delegate of csumo_create 
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate IntPtr csumo_create_f();

		/// <summary>
		/// Delegate of csumo_datacomm_register 
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void csumo_datacomm_register_f(IntPtr handle, CallBackFunctionC callback);

		/// <summary>
		/// Delegate of csumo_get_variables_types 
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		unsafe delegate int* csumo_get_variable_types_f(IntPtr handle, int* size);

		/// <summary>
		/// Delegate of csumo_var_get
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate IntPtr csumo_var_get_f(IntPtr handle, IntPtr varname);

		/// <summary>
		/// Delegate of csumo_set_initial_mode_f
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void csumo_set_initial_mode_f(IntPtr handle, IntPtr mode);

		/// <summary>
		/// Delegate of csumo_var_get_time_double
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate double csumo_var_get_time_double_f(IntPtr handle);

		/// <summary>
		/// Delegate of csumo_var_get_time_xxx
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate int csumo_int_handled_f(IntPtr handle);

		/// <summary>
		/// Delegate of csumo_var_get_pvtarray_size
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate int csumo_var_get_pvtarray_size_f(IntPtr handle, IntPtr name);

		/// <summary>
		/// Delegate of csumo_var_get_pvtarray_size_pos
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate int csumo_var_get_pvtarray_size_pos_f(IntPtr handle, int pos);

		/// <summary>
		/// Delegate of csumo_var_get_messages_all
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate IntPtr csumo_messages_get_all_f(IntPtr handle, char delimiter);

		/// <summary>
		/// Delegate of csumo_var_get_pvt_pos
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate double csumo_var_get_pvt_pos_f(IntPtr handle, int pos);

		/// <summary>
		/// Delegate of csumo_var_get_int_pos
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate long csumo_var_get_int_pos_f(IntPtr handle, int pos);

		/// <summary>
		/// Delegate of csumo_model_load
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate int csumo_model_load_f(IntPtr handle, IntPtr name);

		/// <summary>
		/// Delegate of csumo_model_unload
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate int csumo_model_unload_f(IntPtr handle);

		/// <summary>
		/// Delegate of csumo_model_get_variable_info_unit
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate IntPtr csumo_model_get_variable_info_unit_f(IntPtr handle, IntPtr name);

		/// <summary>
		/// Delegate of csumo_license_is_valid
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate short csumo_license_is_valid_f(IntPtr handle, IntPtr name);

		/// <summary>
		/// Delegate of csumo_license_info
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate IntPtr csumo_license_info_f(IntPtr handle);

		/// <summary>
		/// Delegate of csumo_license_update_dongle
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate int csumo_license_update_dongle_f(IntPtr handle, IntPtr filename);
		
		/// <summary>
		/// Delegate of csumo_var_get_dimension_variables
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate IntPtr csumo_var_get_dimension_variables_f(IntPtr handle, IntPtr name, char delimiter);

		/// <summary>
		/// Delegate of csumo_var_get_pvtarray_pos
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate double csumo_var_get_pvtarray_pos_f(IntPtr handle, int pos, int elementPos);

		/// <summary>
		/// Delegate for csumo_start_core_session(_thread)
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void csumo_start_core_session_f(IntPtr handle, short septhread);

		/// <summary>
		/// Delegate for csumo_destroy, csumo_wait_for_finished ...
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void csumo_handled_f(IntPtr handle);
		#endregion

		/// <summary>
		/// Handling for csumo_get_variables
		/// </summary>
		csumo_get_variables_f csumo_get_variables = null;
		/// <summary>
		/// Handling for csumo_get_variables_sumosymbol
		/// </summary>
		csumo_get_variables_f csumo_get_variables_sumosymbol = null;

		/// <summary>
		/// Handling for csumo_create 
		/// </summary>
		csumo_create_f csumo_create = null;

		/// <summary>
		/// Handling for csumo_destroy
		/// </summary>
		csumo_handled_f csumo_destroy = null;

		/// <summary>
		/// Handling for csumo_kill
		/// </summary>
		csumo_handled_f csumo_kill = null;

		/// <summary>
		/// Handling for csumo_force_quit
		/// </summary>
		csumo_handled_f csumo_force_quit = null;

		/// <summary>
		/// Handling for csumo_wait_for_finished
		/// </summary>
		csumo_handled_f csumo_wait_for_finished = null;

		/// <summary>
		/// Handling for csumo_start_core_session
		/// </summary>
		csumo_start_core_session_f csumo_start_core_session = null;

		/// <summary>
		/// Handling for csumo_command_send
		/// </summary>
		csumo_command_f csumo_command_send = null;

		/// <summary>
		/// Handling for csumo_command_send_blocking
		/// </summary>
		csumo_command_f csumo_command_send_blocking = null;

		/// <summary>
		/// Handling for csumo_datacomm_register
		/// </summary>
		csumo_datacomm_register_f csumo_datacomm_register = null;

		/// <summary>
		/// Handling for csumo_message_callback_register
		/// </summary>
		csumo_datacomm_register_f csumo_message_callback_register = null;

    /// <summary>
    /// Handling for csumo_datacomm_sim_finished_register
    /// </summary>
    csumo_datacomm_register_f csumo_datacomm_simulation_finished_register = null;
    
    /// <summary>
		/// Handling for csumo_get_variable_types
		/// </summary>
		csumo_get_variable_types_f csumo_get_variable_types = null;

		/// <summary>
		/// Handling for csumo_var_get
		/// </summary>
		csumo_var_get_f csumo_var_get = null;

		/// <summary>
		/// Handling for csumo_set_initial_mode
		/// </summary>
		csumo_set_initial_mode_f csumo_set_initial_mode = null;

		/// <summary>
		/// Handling for csumo_var_get_time_double
		/// </summary>
		csumo_var_get_time_double_f csumo_var_get_time_double = null;

		/// <summary>
		/// Handling for _time_int
		/// </summary>
		csumo_int_handled_f csumo_var_get_time_int = null;

		/// <summary>
		/// Handling for csumo_var_get_pvtarray_size
		/// </summary>
		csumo_var_get_pvtarray_size_f csumo_var_get_pvtarray_size = null;

		/// <summary>
		/// Handling for csumo_var_get_pvtarray_size_pos
		/// </summary>
		csumo_var_get_pvtarray_size_pos_f csumo_var_get_pvtarray_size_pos = null;

		/// <summary>
		/// Handling for csumo_messages_get_all
		/// </summary>
		csumo_messages_get_all_f csumo_messages_get_all = null;

		/// <summary>
		/// Handling for csumo_var_get_pvt_pos
		/// </summary>
		csumo_var_get_pvt_pos_f csumo_var_get_pvt_pos = null;

		/// <summary>
		/// Handling for csumo_var_get_int_pos
		/// </summary>
		csumo_var_get_int_pos_f csumo_var_get_int_pos = null;

		/// <summary>
		/// Handling for csumo_model_load
		/// </summary>
		csumo_model_load_f csumo_model_load = null;

		/// <summary>
		/// Handling for csumo_model_unload
		/// </summary>
		csumo_model_unload_f csumo_model_unload = null;

		/// <summary>
		/// Handling for csumo_model_variable_get_info_unit
		/// </summary>
		csumo_model_get_variable_info_unit_f csumo_model_get_variable_info_unit = null;

		/// <summary>
		/// Handling for csumo_license_license_valid
		/// </summary>
		csumo_license_is_valid_f csumo_license_is_valid = null;

		/// <summary>
		/// Handling for csumo_license_machine_identification_code
		/// </summary>
		csumo_license_info_f csumo_license_machine_identification_code = null;

		/// <summary>
		/// Handling for csumo_license_is_valid_details
		/// </summary>
		csumo_license_info_f csumo_license_is_valid_details = null;

		/// <summary>
		/// Handling for csumo_license_licensetype
		/// </summary>
		csumo_license_info_f csumo_license_get_licensetype = null;

		/// <summary>
		/// Handling for csumo_license_startdate
		/// </summary>
		csumo_license_info_f csumo_license_get_startdate = null;

		/// <summary>
		/// Handling for csumo_license_enddate
		/// </summary>
		csumo_license_info_f csumo_license_get_enddate = null;

		/// <summary>
		/// Handling for csumo_license_get_errorcode
		/// </summary>
		csumo_int_handled_f csumo_license_get_errorcode = null;

		/// <summary>
		/// Handling for csumo_license_update_dongle
		/// </summary>
		csumo_license_update_dongle_f csumo_license_update_dongle = null;

		/// <summary>
		/// Handling for csumo_license_is_active
		/// </summary>
		csumo_int_handled_f csumo_license_is_active = null;

		/// <summary>
		/// Handling for csumo_var_get_dimension_variables
		/// </summary>
		csumo_var_get_dimension_variables_f csumo_var_get_dimension_variables = null;

		/// <summary>
		/// Handling for csumo_var_get_pvtarray_pos
		/// </summary>
		csumo_var_get_pvtarray_pos_f csumo_var_get_pvtarray_pos = null;

		/// <summary>
		/// Handling for csumo_free_string
		/// </summary>
		csumo_handled_f csumo_free_string = null;

		/// <summary>
		/// Fill all the variable status/dimension/type dictionaries with 
		/// actual data
		/// </summary>
		unsafe void FillVariableDictionary()
		{
			// Both name lists are requested with '|' (124) as separator and are taken to be in the
			// same order as the type array, so index id links a name, its symbol name and its
			// type.
			List<string> names = CSumo_Get_Variables();
			List<string> names_sumosymbol = CSumo_Get_Variables_SumoSymbol();
			Variables = new Dictionary<string, Variable>();
			VariablesBySumoSymbols = new Dictionary<string, Variable>();
			// A one-element buffer for the count the core writes back; that count is not used, and
			// the type array is indexed by name position, so it must hold at least as many entries
			// as there are names.
			fixed (int* psize = new int[1])
			{
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_get_variable_types(_corehandle, psize); [B]");
				int* rawTypes = csumo_get_variable_types(_corehandle, psize);
				int id = 0;
				// Per-type counters: ArrayIndex is the position of a variable among variables of
				// the same raw type, e.g. the third REAL found gets ArrayIndex 2. One slot for each
				// accepted type, 0 to 4.
				int[] typecount = new int[(int)CType_e.NumOfTypes];
				for (int i = 0; i < typecount.Length; i++)
					typecount[i] = 0;
				foreach (string name in names)
				{
					Variable newvar = new Variable(this);
					newvar.FullName = name;
					newvar.FullNameWithSumoSymbol = names_sumosymbol[id];
					newvar.intType = rawTypes[id];
					newvar.Owner = this;
					if (rawTypes[id] >= 0 && rawTypes[id] < (int)CType_e.NumOfTypes)
					{
						newvar.Type = (CType_e)rawTypes[id];
						// Counted by the raw type, before a one-element REALARRAY is turned into
						// REAL below, so such a variable still uses a REALARRAY slot.
						newvar.ArrayIndex = typecount[rawTypes[id]]++;
						if (newvar.Type == CType_e.REALARRAY)
						{
							// Get size
							fixed (byte* p = _encoding.GetBytes(newvar.FullName + "\0"))
							{
								newvar.Sizes.Add(csumo_var_get_pvtarray_size(_corehandle, (IntPtr)p));
							}
							newvar.DimensionVariables.AddRange(CSumo_Var_Get_Dimension_Variables(newvar.FullName));
							// If size = 1 and dimension variables = 0 => it's a scalar
							if (newvar.DimensionVariables.Count == 0 && newvar.Sizes[0] == 1)
							{
								newvar.Type = CType_e.REAL;
							}
						}
					}
					else
					{
						newvar.Type = CType_e.Unknown;
						newvar.ArrayIndex = -1;
					}
					// Short name is the part after the last delimiter, e.g. "a__b__c" with "__"
					// gives "c"; a name with no delimiter is its own short name.
					int last = name.LastIndexOf(NameSpaceDelimiter);
					newvar.FormattedName = newvar.Name = last < 0 ? name : name.Substring(last + NameSpaceDelimiter.Length);
					// Position in the core's variable list, used as the pos argument of the *_Pos
					// value getters.
					newvar.NameIndex = id;
					// Indexer assignment, so a duplicate name replaces the earlier entry instead
					// of throwing; NameIndex still keeps the position in the core's list.
					Variables[name] = newvar;
					VariablesBySumoSymbols[newvar.FullNameWithSumoSymbol] = newvar;
					id++;
				}
			}
		}

		/// <summary>
		/// Called when nessage arrive
		/// </summary>
		/// <param name="handle">Core handle</param>
		/// <returns>0 for success</returns>
		static int CallBackFunction(IntPtr handle)
		{
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "Datacomm callback called");
			if (_cores.ContainsKey(handle))
			{
				if (_cores[handle].DataComm != null)
					_cores[handle].DataComm(_cores[handle], EventArgs.Empty);
			}
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "Datacomm callback ended");
			return 0;
		}
    /// <summary>
    /// Called when simulation finishes to notify
    /// </summary>
    private static int SimFinishedCallBackFunction(IntPtr handle)
    {
      SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "SimFinished callback called");
      if (_cores.ContainsKey(handle))
      {
        // The comparison relies on the order of ModelLoadedStatus values, with every state from
        // Loaded upward counting as loaded.
        if (_cores[handle].ModelLoaded >= ModelLoadedStatus.Loaded)
        {
          if (_cores[handle].SimFinished != null) _cores[handle].SimFinished(_cores[handle], EventArgs.Empty);
        }
      }
      SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "SimFinished callback ended");
      return 0;
    }
		/// <summary>
		/// Called when messages are sent from core
		/// </summary>
		/// <returns>Always 0</returns>
		private static int MessageCallBackFunction(IntPtr handle)
		{
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "Message callback called");
			if (_cores.ContainsKey(handle))
			{
				_cores[handle].ProcessMessages();
			}
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "Message callback ended");
			return 0;
		}
		#endregion

		#region Interface to .DLL (Sumo Core)

    public ModelLoadedStatus ModelLoaded { get; set; }
    public bool CoreLoaded { get; set; }
    
    IntPtr pDll = IntPtr.Zero;
		IntPtr _corehandle = IntPtr.Zero;
		string _nsdelimit = "__";

    /// <summary>
    /// Sends command, No Wait for processing
    /// </summary>
    /// <param name="command"></param>
    public unsafe void CSumo_Command_Send(string command)
    {
      // The event is raised before the native call, so handlers see every non-blocking command,
      // including the "exit" sent by Stop. The blocking variant does not raise it.
      if (BeforeCommandSent != null) BeforeCommandSent(this, new StringEventArgs(command));
      // Strings are passed as UTF-8 bytes pinned only for the call, with the terminating zero the
      // native side reads up to.
      fixed (byte* p = _encoding.GetBytes(command + "\0"))
      {
        SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Send command: " + command);
        SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_command_send(_corehandle, p);");
        csumo_command_send(_corehandle, (IntPtr)p);
      }
    }
		/// <summary>
		/// Sends command, Waits for processing to finish
		/// </summary>
		/// <param name="command">Command</param>
		public unsafe void CSumo_Command_Send_Blocking(string command)
		{
			fixed (byte* p = _encoding.GetBytes(command + "\0"))
			{
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Send command: " + command);
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_command_send_blocking(_corehandle, p);");
				csumo_command_send_blocking(_corehandle, (IntPtr)p);
			}
		}
		/// <summary>
		/// Create core instance, and send message on #
		/// </summary>
		/// <returns>False if the start call threw</returns>
		private bool CSumo_Start_Core_Session(bool separatethread)
		{
			try
			{
				short septhread = 0;
				if (separatethread) septhread = 1;
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Starting core session" + 
                    ((separatethread)?" (separate thread)":""));
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_start_core_session(_corehandle, septhread);");
				csumo_start_core_session(_corehandle, septhread);
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Start core session call returned");
				return true;
			}
			catch (Exception e)
			{
				SumoLogger.LogException(e);
				return false;
			}
		}

		/// <summary>
		/// Register a datacomm callback 
		/// </summary>
		/// <param name="callback">Callback handle</param>
		private void CSumo_Datacomm_Register(CallBackFunctionC callback)
		{
			if (pDll != IntPtr.Zero && csumo_datacomm_register != null)
			{
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Data comm register");
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_datacomm_register(_corehandle, callback);");
				csumo_datacomm_register(_corehandle, callback);
			}
		}

		/// <summary>
		/// Register a message callback 
		/// </summary>
		/// <param name="callback">Callback handle</param>
		private void CSumo_Message_Register(CallBackFunctionC callback)
		{
			// Only the datacomm binding is checked here, not the message binding that is called
			// below.
			if (pDll != IntPtr.Zero && csumo_datacomm_register != null)
			{
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Message register");
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_message_callback_register(_corehandle, callback);");
				csumo_message_callback_register(_corehandle, callback);
			}
		}

    /// <summary>
    /// Register an event for when simulation is complete
    /// </summary>
    private void CSumo_SimulationFinished_Register(CallBackFunctionC callback)
    {
      if (pDll != IntPtr.Zero && csumo_datacomm_simulation_finished_register != null)
      {
        SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Simulation Finished register");
        SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_datacomm_simulation_finished_register(_corehandle, callback);");
        csumo_datacomm_simulation_finished_register(_corehandle, callback);
      }
    }
    /// <summary>
    /// Retrieves all variable names
    /// </summary>
    /// <returns>List of names</returns>
    public List<string> CSumo_Get_Variables()
    {
      if (pDll != IntPtr.Zero && csumo_get_variables != null)
      {
        SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_get_variables(_corehandle, 124);");
        // 124 is the '|' character used as separator of the returned name list.
        return PtrToStrList(csumo_get_variables(_corehandle, 124), 124);
      }
      else return null;
    }
    /// <summary>
    /// Retrieves all variable names (sumosymbols)
    /// </summary>
    /// <returns>List of names</returns>
    public List<string> CSumo_Get_Variables_SumoSymbol()
    {
      if (pDll != IntPtr.Zero && csumo_get_variables_sumosymbol != null)
      {
        SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_get_variables_sumosymbol(_corehandle, 124);");
        return PtrToStrList(csumo_get_variables_sumosymbol(_corehandle, 124), 124);
      }
      else return null;
    }
    /// <summary>
    /// Gets current value as string
    /// </summary>
    /// <param name="var">Variable name</param>
    /// <returns>String value</returns>
    public unsafe string CSumo_Var_Get(string var)
    {
      fixed (byte* p = _encoding.GetBytes(var + "\0"))
      {
        return PtrToString(csumo_var_get(_corehandle,(IntPtr)p));
      }
    }
    /// <summary>
    /// Gets value for array element at given position
    /// </summary>
    /// <param name="pos">Index in variable list</param>
    /// <param name="elementpos">Index in array variable</param>
    /// <returns>Value</returns>
    [Obsolete("TODO: Stack Corruption")]
    public double CSumo_Var_Get_PVTArray_Pos(int pos, int elementpos)
    {
      return csumo_var_get_pvtarray_pos(_corehandle,pos,elementpos);
    }
    /// <summary>
    /// Gets current value at position as double
    /// </summary>
    /// <param name="pos">Index in variable list</param>
    /// <returns>Value</returns>
    public double CSumo_Var_Get_PVT_Pos(int pos)
    {
      return csumo_var_get_pvt_pos(_corehandle, pos);
    }
    /// <summary>
    /// Gets current value at position as long
    /// </summary>
    /// <param name="pos">Index in variable list</param>
    /// <returns>Value</returns>
    public long CSumo_Var_Get_Int_Pos(int pos)
    {
      return csumo_var_get_int_pos(_corehandle, pos);
    }
    /// <summary>
    /// Return an array representing types of known variables
    /// </summary>
    public unsafe CType_e[] CSumo_Get_Variable_Types(int numvar)
    {
      CType_e[] types = new CType_e[numvar];
      // numvar is trusted as the length of the returned array; a larger value reads past what the
      // core returned.
      fixed (int* psize = new int[1])
      {
        SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_get_variable_types(_corehandle, psize); [A]");
        int* rawTypes = csumo_get_variable_types(_corehandle, psize);
        for (int i = 0; i < numvar; i++)
        {
          // Types 0 to 4 are known, as in FillVariableDictionary.
          if (rawTypes[i]>=0 && rawTypes[i] < (int)CType_e.NumOfTypes)
            types[i] = (CType_e)rawTypes[i];
          else
            types[i] = CType_e.Unknown;
        }
      }
      return types;
    }
    /// <summary>
    /// Unit of the variable
    /// </summary>
    /// <param name="variable">Name</param>
    /// <returns>Unit string</returns>
    public unsafe string CSumo_Model_Get_Variable_Info_Unit(string variable)
    {
      fixed (byte* p = _encoding.GetBytes(variable + "\0"))
      {
        SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_model_get_variable_info_unit(_corehandle, p);");
        return PtrToString(csumo_model_get_variable_info_unit(_corehandle, (IntPtr)p));
      }
    }

    /// <summary>
		/// Destroy core
		/// </summary>
		public void CSumo_Destroy()
		{
			if (pDll != IntPtr.Zero && csumo_destroy != null)
			{
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Destroying core handle ...");
				// Removed from the map before the native destroy, so callbacks that arrive during
				// or after the destroy are ignored.
				_cores.Remove(_corehandle);
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_destroy(_corehandl);");
				csumo_destroy(_corehandle);
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Core handle destroyed");
			}
		}

		/// <summary>
		/// Wait for command queue to finish
		/// </summary>
		public void CSumo_WaitForFinished()
		{
			if (pDll != IntPtr.Zero && csumo_wait_for_finished != null)
			{
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Waiting for core to finish ...");
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_wait_for_finished(_corehandle);");
				csumo_wait_for_finished(_corehandle);
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Core finished");
			}
		}

		/// <summary>
		/// Kill core, when normal exit is taking to long.
		/// </summary>
		public void CSumo_Kill()
		{
			if (pDll != IntPtr.Zero && csumo_kill != null)
			{
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Killing core ...");
				csumo_kill(_corehandle);
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Core killed");
			}
		}

		/// <summary>
		/// Get time, current value, double
		/// </summary>
		/// <returns>Value</returns>
		public double CSumo_Var_Get_Time_Double()
		{
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_var_get_time_double(_corehandle);");
			return csumo_var_get_time_double(_corehandle);
		}

		/// <summary>
		/// Get time, current value, int
		/// </summary>
		/// <returns>Value</returns>
		public int CSumo_Var_Get_Time_Int()
		{
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_var_get_time_int(_corehandle);");
			return csumo_var_get_time_int(_corehandle);
		}

		/// <summary>
		/// Set to simmode or normal mode
		/// </summary>
		/// <param name="mode">Mode name</param>
		public unsafe void CSumo_Set_Initial_Mode(string mode)
		{
			fixed (byte* p = _encoding.GetBytes(mode + "\0"))
			{
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Setting core initial mode: " + mode + " ...");
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_wset_initial_mode(_corehandle, p);");
				csumo_set_initial_mode(_corehandle, (IntPtr)p);
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Core mode set");
			}
		}

		/// <summary>
		/// Returns all messages currently stored
		///  if message handling callback is set, messages are not stored
		/// </summary>
		/// <returns>Messages with # as separator.</returns>
		string CSumo_Messages_Get_All()
		{
			if (pDll != IntPtr.Zero && csumo_messages_get_all != null)
			{
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_messages_get_all(_corehandle, '#');");
				// '#' is the separator that ProcessMessages and the message handlers work with.
				string res=PtrToString(csumo_messages_get_all(_corehandle,'#'));
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_messages_get_all returned");
				return res;
			}
			else return string.Empty;
		}

		/// <summary>
		/// Load model DLL
		/// </summary>
		/// <param name="model">Path to model DLL</param>
		/// <returns>0 for success</returns>
		unsafe int CSumo_Model_Load(string model)
		{
			fixed (byte* p = _encoding.GetBytes(model + "\0"))
			{
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Loading model: " + model + " ...");
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_model_load(_corehandle, p);");
				int res = csumo_model_load(_corehandle, (IntPtr)p);
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Modelloading return value: " + res);
				return res;
			}
		}

		/// <summary>
		/// Unload formerly loaded model DLL
		/// </summary>
		/// <returns></returns>
		int CSumo_Model_Unload()
		{
			SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Unloading model ...");
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_model_unload(_corehandle);");
			int res = csumo_model_unload(_corehandle);
			SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Model unloaded");
			return res;
		}

		/// <summary>
		/// Returns if file have the correct format
		/// </summary>
		/// <param name="fileName">Name to look in for license information</param>
		/// <returns>True, if valid, false otherwise</returns>
		public unsafe bool CSumo_License_Is_Valid(string fileName)
		{
			// A null name returns false without calling the core; the core reports valid by
			// returning 1, and any other value counts as invalid.
			if (fileName == null) return false;
			else
			{
				fixed (byte* p = _encoding.GetBytes(fileName + "\0"))
				{
					SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Checking license file: " + fileName);
					SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_license_is_valid(_corehandle, p);");
					bool valid = csumo_license_is_valid(_corehandle, (IntPtr)p) == 1;
					SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "License valid:" + (valid ? "Yes" : "No"));
					return valid;
				}
			}
		}

		public string CSumo_License_Is_Valid_Details()
		{
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_license_is_valid_details(_corehandle);");
			return PtrToString(csumo_license_is_valid_details(_corehandle));
		}

		public string CSumo_License_Machine_Identification_Code()
		{
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_license_machine_identification_code(_corehandle);");
			return PtrToString(csumo_license_machine_identification_code(_corehandle));
		}
		public string CSumo_License_Get_StartDate()
		{
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_license_get_startdate(_corehandle);");
			return PtrToString(csumo_license_get_startdate(_corehandle));
		}
		public string CSumo_License_Get_EndDate()
		{
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_license_get_enddate(_corehandle);");
			return PtrToString(csumo_license_get_enddate(_corehandle));
		}
		public string CSumo_License_Get_LicenseType()
		{
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_license_get_licensetype(_corehandle);");
			return PtrToString(csumo_license_get_licensetype(_corehandle));
		}
		public int CSumo_License_Get_ErrorCode()
		{
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_license_get_errorcode(_corehandle);");
			return csumo_license_get_errorcode(_corehandle);
		}
		public int CSumo_License_Is_Active()
		{
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_license_is_active(_corehandle);");
			return csumo_license_is_active(_corehandle);
		}

		/// <summary>
		/// Update twibil dongle (AKS dongle has this functionality built in)
		/// </summary>
		/// <param name="filename">Name of license file</param>
		/// <returns>0, if success</returns>
		public unsafe int CSumo_License_Update_Dongle(string filename)
		{
			fixed (byte* psz = _encoding.GetBytes(filename))
			{
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_license_update_dongle(_corehandle, p);");
				return csumo_license_update_dongle(_corehandle, (IntPtr)psz);
			}
		}

		/// <summary>
		/// Loads core .DLL, binds its exported functions and creates a core handle
		/// </summary>
		/// <param name="path">Path to core DLL</param>
		/// <returns>Is successful</returns>
		public bool LoadCore(string path)
		{
			CoreLoaded = false;
			ModelLoaded = ModelLoadedStatus.NotLoaded;
			// Reloading first asks a running core to exit and waits, then destroys its handle and
			// frees the earlier library.
			if (pDll != IntPtr.Zero)
			{
				Stop();
				CSumo_Destroy();
				FreeCore();
			}
			SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Loading core: " + path);
			ModelFile = path;
			// SYSTEM_DEFAULT lets Windows show its own error dialogs while the library loads.
			NativeMethods.SetErrorMode(NativeMethods.ErrorModes.SYSTEM_DEFAULT);
			pDll = NativeMethods.LoadLibrary(ModelFile);
			if (pDll == IntPtr.Zero)
			{
				LastError = "Cannot load DLL";
				SumoLogger.LogFatal(LogCategory.CORE_COMMUNICATION, LastError);
				return false;
			}
			// A missing export stops binding at that point; the handle stays loaded and CoreLoaded
			// stays false.
			try
			{
				csumo_create = (csumo_create_f)NativeMethods.GetFunction(pDll, "csumo_create", typeof(csumo_create_f));
				csumo_start_core_session = (csumo_start_core_session_f)NativeMethods.GetFunction(pDll, "csumo_start_core_session", typeof(csumo_start_core_session_f));
				csumo_command_send = (csumo_command_f)NativeMethods.GetFunction(pDll, "csumo_command_send", typeof(csumo_command_f));
				csumo_command_send_blocking = (csumo_command_f)NativeMethods.GetFunction(pDll, "csumo_command_send_blocking", typeof(csumo_command_f));
				csumo_get_variables = (csumo_get_variables_f)NativeMethods.GetFunction(pDll, "csumo_get_variables", typeof(csumo_get_variables_f));
				csumo_get_variables_sumosymbol = (csumo_get_variables_f)NativeMethods.GetFunction(pDll, "csumo_get_variables_sumosymbol", typeof(csumo_get_variables_f));
				csumo_get_variable_types = (csumo_get_variable_types_f)NativeMethods.GetFunction(pDll, "csumo_get_variables_types", typeof(csumo_get_variable_types_f));
				csumo_datacomm_register = (csumo_datacomm_register_f)NativeMethods.GetFunction(pDll, "csumo_datacomm_callback_register", typeof(csumo_datacomm_register_f));
				csumo_message_callback_register = (csumo_datacomm_register_f)NativeMethods.GetFunction(pDll, "csumo_message_callback_register", typeof(csumo_datacomm_register_f));
				csumo_datacomm_simulation_finished_register = (csumo_datacomm_register_f)NativeMethods.GetFunction(pDll, "csumo_datacomm_simulation_finished_register", typeof(csumo_datacomm_register_f));
				csumo_var_get = (csumo_var_get_f)NativeMethods.GetFunction(pDll, "csumo_var_get", typeof(csumo_var_get_f));
				csumo_var_get_dimension_variables = (csumo_var_get_dimension_variables_f)NativeMethods.GetFunction(pDll, "csumo_var_get_dimension_variables", typeof(csumo_var_get_dimension_variables_f));
				csumo_var_get_pvtarray_pos = (csumo_var_get_pvtarray_pos_f)NativeMethods.GetFunction(pDll, "csumo_var_get_pvtarray_pos", typeof(csumo_var_get_pvtarray_pos_f));
				csumo_destroy = (csumo_handled_f)NativeMethods.GetFunction(pDll, "csumo_destroy", typeof(csumo_handled_f));
				csumo_var_get_time_double = (csumo_var_get_time_double_f)NativeMethods.GetFunction(pDll, "csumo_var_get_time_double", typeof(csumo_var_get_time_double_f));
				csumo_var_get_time_int = (csumo_int_handled_f)NativeMethods.GetFunction(pDll, "csumo_var_get_time_int", typeof(csumo_int_handled_f));
				csumo_model_get_variable_info_unit = (csumo_model_get_variable_info_unit_f)NativeMethods.GetFunction(pDll, "csumo_model_get_variable_info_unit", typeof(csumo_model_get_variable_info_unit_f));
				csumo_wait_for_finished = (csumo_handled_f)NativeMethods.GetFunction(pDll, "csumo_wait_for_finished", typeof(csumo_handled_f));
				csumo_set_initial_mode = (csumo_set_initial_mode_f)NativeMethods.GetFunction(pDll, "csumo_set_initial_mode", typeof(csumo_set_initial_mode_f));
				csumo_var_get_pvtarray_size = (csumo_var_get_pvtarray_size_f)NativeMethods.GetFunction(pDll, "csumo_var_get_pvtarray_size", typeof(csumo_var_get_pvtarray_size_f));
				csumo_var_get_pvtarray_size_pos = (csumo_var_get_pvtarray_size_pos_f)NativeMethods.GetFunction(pDll, "csumo_var_get_pvtarray_size_pos", typeof(csumo_var_get_pvtarray_size_pos_f));
				csumo_messages_get_all = (csumo_messages_get_all_f)NativeMethods.GetFunction(pDll, "csumo_messages_get_all", typeof(csumo_messages_get_all_f));
				csumo_var_get_pvt_pos = (csumo_var_get_pvt_pos_f)NativeMethods.GetFunction(pDll, "csumo_var_get_pvt_pos", typeof(csumo_var_get_pvt_pos_f));
				csumo_var_get_int_pos = (csumo_var_get_int_pos_f)NativeMethods.GetFunction(pDll, "csumo_var_get_int_pos", typeof(csumo_var_get_int_pos_f));
				csumo_model_load = (csumo_model_load_f)NativeMethods.GetFunction(pDll, "csumo_model_load", typeof(csumo_model_load_f));
				csumo_model_unload = (csumo_model_unload_f)NativeMethods.GetFunction(pDll, "csumo_model_unload", typeof(csumo_model_unload_f));
				csumo_force_quit = (csumo_handled_f)NativeMethods.GetFunction(pDll, "csumo_force_quit", typeof(csumo_handled_f));
				csumo_kill = (csumo_handled_f)NativeMethods.GetFunction(pDll, "csumo_kill", typeof(csumo_handled_f));
				csumo_license_is_valid = (csumo_license_is_valid_f)NativeMethods.GetFunction(pDll, "csumo_license_is_valid", typeof(csumo_license_is_valid_f));
				csumo_license_is_valid_details = (csumo_license_info_f)NativeMethods.GetFunction(pDll, "csumo_license_is_valid_details", typeof(csumo_license_info_f));
				csumo_license_machine_identification_code = (csumo_license_info_f)NativeMethods.GetFunction(pDll, "csumo_license_machine_identification_code", typeof(csumo_license_info_f));
				csumo_license_get_licensetype = (csumo_license_info_f)NativeMethods.GetFunction(pDll, "csumo_license_get_licensetype", typeof(csumo_license_info_f));
				csumo_license_get_startdate = (csumo_license_info_f)NativeMethods.GetFunction(pDll, "csumo_license_get_startdate", typeof(csumo_license_info_f));
				csumo_license_get_enddate = (csumo_license_info_f)NativeMethods.GetFunction(pDll, "csumo_license_get_enddate", typeof(csumo_license_info_f));
				csumo_license_get_errorcode = (csumo_int_handled_f)NativeMethods.GetFunction(pDll, "csumo_license_get_errorcode", typeof(csumo_int_handled_f));
				csumo_license_update_dongle = (csumo_license_update_dongle_f)NativeMethods.GetFunction(pDll, "csumo_license_update_dongle", typeof(csumo_license_update_dongle_f));
				csumo_license_is_active = (csumo_int_handled_f)NativeMethods.GetFunction(pDll, "csumo_license_is_active", typeof(csumo_int_handled_f));
			}
			catch (InvalidOperationException e)
			{
				FatalLoadingError(e.Message);
				return false;
			}
			// The old handle's map entry is dropped before a new one is created, so callbacks for
			// the old handle are ignored.
			if (_corehandle != IntPtr.Zero) _cores.Remove(_corehandle);
			SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Core loaded");
			SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Creating core handle ...");
			SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_create();");
			_corehandle = csumo_create();
			SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Core handle created");
			_cores[_corehandle] = this;
			// Cleared so no variable table from an earlier model is used before InitModel builds a
			// new one.
			Variables = null;
			CoreLoaded = true;
			return true;
		}

		/// <summary>
		/// Free .DLL from memory
		/// </summary>
		public void FreeCore()
		{
      CoreLoaded = false;
      ModelLoaded = ModelLoadedStatus.NotLoaded;
			// Only the library is released; the core handle and its _cores entry stay, so
			// CSumo_Destroy should run before this.
			if (pDll != IntPtr.Zero)
			{
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Freeing core from memory ...");
				NativeMethods.FreeLibrary(pDll);
				pDll = IntPtr.Zero;
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Core free'ed");
			}
		}
    /// <summary>
    /// Non-Forceful core kill 
    /// </summary>
    public void Stop()
    {
      // CoreLoaded is cleared first, even if the exit command fails; errors from the core are
      // ignored so shutdown can go on.
      CoreLoaded = false;
      if (pDll != IntPtr.Zero)
      {
        try
        {
          if (csumo_command_send != null)
          {
            // "exit" is queued without waiting, then CSumo_WaitForFinished blocks until the core's
            // queue is done.
            CSumo_Command_Send("exit");
            CSumo_WaitForFinished();
          }
        }
        catch (Exception) { }
      }
    }
    /// <summary>
    /// Kill core (nonblocking), then unload it
    /// </summary>
    public void ForceQuit()
    {
      CoreLoaded = false;
      if (pDll != IntPtr.Zero && csumo_force_quit != null)
      {
        // Does not wait for the core, and neither frees the library nor destroys the handle.
        csumo_force_quit(_corehandle);
      }
      else
      {
        SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Core's force quit is called but not available");
      }
    }
    /// <summary>
		/// Loads and initializes given .DLL
		/// </summary>
		/// <returns>Is successful</returns>
		public virtual InitModelReturnVal InitModel(string modeldll, bool separatethread)
		{
			// Only an empty name throws; a missing file returns MODELNOTFOUND and a failed load
			// returns MODELLOADFAILED with LastError set.
			if (string.IsNullOrEmpty(modeldll)) throw new ArgumentException("Model DLL argument is null or empty");
			ModelLoaded = ModelLoadedStatus.NotLoaded;
			// The delegates are static and shared by all cores; the unmanaged side keeps only the
			// function pointer, so these fields hold the delegates for the life of the process and
			// stop them being collected while the core can still call back.
			if (_corecallback == null)
			{
				// This has to be here, not in .DLL load. Otherwise, when loading Legacy .DLL, callback is not compatible!
				_corecallback = new CallBackFunctionC(CallBackFunction);
				// KeepAlive only protects up to this call; the static field is what keeps the
				// delegate reachable afterwards.
				GC.KeepAlive(_corecallback);
			}
			if (_coremessagecallback == null)
			{
				_coremessagecallback = new CallBackFunctionC(MessageCallBackFunction);
				GC.KeepAlive(_coremessagecallback);
			}
      if (_coresimfinishedcallback == null)
      {
        _coresimfinishedcallback = new CallBackFunctionC(SimFinishedCallBackFunction);
        GC.KeepAlive(_coresimfinishedcallback);
      }
			if (!SumoFileHandler.Exists(modeldll))
			{
				return InitModelReturnVal.MODELNOTFOUND;
			}
			// Must be set before the model is loaded and the session started, because the message
			// callback may fire as soon as the session runs and would otherwise see no pending
			// init and skip the marker check.
			_pendingInit = true; // Set and pending resets assure non-collision for markers, for example,
								 //  if header starts with event.
			if (CSumo_Model_Load(modeldll) != 0)
			{
				FatalLoadingError("Model could not be loaded.");
				return InitModelReturnVal.MODELLOADFAILED;
			}
			// Callbacks are registered after the model load succeeds and before the session
			// starts, so the first data, message and finish events already find a handler.
			CSumo_Datacomm_Register(_corecallback);
			CSumo_Message_Register(_coremessagecallback);
			CSumo_SimulationFinished_Register(_coresimfinishedcallback);
			if (!CSumo_Start_Core_Session(separatethread))
			{
				FatalLoadingError("Core session could not be started.");
				return InitModelReturnVal.MODELLOADFAILED;
			}

			// Busy-waits until ProcessMessages sees the marker message and clears _pendingInit; if
			// the core never sends it, this loop never ends. It relies on the message callback
			// running on another thread, so with separatethread false the core must deliver
			// messages before the start call returns.
			while (_pendingInit)
			{
				System.Threading.Thread.Sleep(10);
			}
			// Variable names and types are read only after the init marker arrived, so the core
			// has finished setting up the model before the table is built.
			FillVariableDictionary();
			// FillVariableDictionary always assigns a new dictionary, so this check only catches
			// the case where filling the table itself leaves it unset.
			if (Variables == null)
			{
				FatalLoadingError("Can't parse variables");
				return InitModelReturnVal.VARIABLEFAILURE;
			}
			ModelLoaded = ModelLoadedStatus.Loaded;
			return InitModelReturnVal.OK;
		}
		/// <summary>
		/// Unloads .DLL. It's invalid afterwards
		/// </summary>
		public virtual int UnloadModel()
		{
			ModelLoaded = ModelLoadedStatus.NotLoaded;
			// No core handle means no model to unload; the result of the native unload is not
			// passed on and 0 is always returned.
			if (_corehandle != IntPtr.Zero)
			{
				CSumo_Model_Unload();
			}
			return 0;
		}
		/// <summary>
		/// Fetches all messages waiting in core message queue
		///  Sends them to MessageReceived, if set
		/// </summary>
		public virtual void ProcessMessages()
		{
			string messages = CSumo_Messages_Get_All();
			// Returns early only when there is nothing new and nothing stored, so stored messages
			// still reach a handler that was attached later, even if the core has nothing new.
			if (string.IsNullOrEmpty(messages) && string.IsNullOrEmpty(_storedMsgs))
				return;

			if (_pendingInit)
			{
				// Only this marker clears the pending flag; InitModel waits on it before reading
				// variables. Messages that arrive before the marker are passed on or stored as
				// usual.
				if (messages.Contains("530049")) _pendingInit = false;
			}

			if (CoreMessages != null)
			{
				// Stored text ends in '#', so prepending it keeps the separator between the old
				// and the new batch.
				messages = _storedMsgs + messages;
				SumoLogger.LogDebug(LogCategory.CORE_COMMUNICATION, "Messages:\n" + messages);
				CoreMessages(this, new StringEventArgs(messages));
				_storedMsgs = "";
			}
			else
				if (!string.IsNullOrEmpty(messages))
				{
					// Without a CoreMessages handler, messages are kept and joined with '#' so the
					// next call that has a handler delivers them all at once, stored ones first.
					_storedMsgs = _storedMsgs + messages + "#";
				}
		}
		#endregion

		#region misc
		/// <summary>
		/// String lost until message handler registered.
		/// </summary>
		string _storedMsgs = "";

    /// <summary>
    /// Deactivate core
    /// </summary>
    private void FatalLoadingError(string s)
	{
		LastError = s;
		SumoLogger.LogFatal(LogCategory.CORE_COMMUNICATION, "Loading core failed: " + LastError);
	}

		/// <summary>
		/// Load c string, ucs-8, from core export
		/// </summary>
		/// <param name="pointer">struct pointer</param>
		/// <returns>Value</returns>
		private unsafe string PtrToString(IntPtr pointer)
		{
			List<byte> output = new List<byte>();
			// A null pointer gives an empty string. Bytes are read up to the first zero and
			// decoded as UTF-8; the memory stays owned by the core.
			if (pointer == IntPtr.Zero) return "";
			byte* ptr = (byte*)pointer;
			for (int i = 0; ptr[i] != 0; i++)
			{
				output.Add(ptr[i]);
			}
			return _encoding.GetString(output.ToArray());
		}

		/// <summary>
		/// Load list of c strings, ucs-8, from core export, delimited with pipe char
		/// </summary>
		/// <param name="pointer">struct pointer</param>
		/// <returns>Value</returns>
		private unsafe List<string> PtrToStrList(IntPtr pointer, byte delimiter)
		{
			List<byte> output = new List<byte>();
			List<string> outlist= new List<string>();
			byte* ptr = (byte*)pointer;
			// Splits on the delimiter byte up to the zero terminator; a null pointer gives an
			// empty list.
			if (ptr != (byte*)0)
			{
				for (int i = 0; ptr[i]!=0; i++)
				{
					if (ptr[i] == delimiter)
					{
						outlist.Add(_encoding.GetString(output.ToArray()));
						output.Clear();
					}
					else
						output.Add(ptr[i]);
				}
			}
			// The last part is added only if it is not empty, so a trailing delimiter adds no
			// empty entry, while two delimiters in a row still give an empty entry.
			if (output.Count>0)
				outlist.Add(_encoding.GetString(output.ToArray()));
			return outlist;
		}

		/// <summary>
		/// Fetches dimension variables for an array element
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		private unsafe List<string> CSumo_Var_Get_Dimension_Variables(string name)
		{
			fixed (byte* p = _encoding.GetBytes(name + "\0"))
			{
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "csumo_var_get_dimension_variables(_corehandle, \"{0}\", 124);",name);
				// Passes '|' to the core and splits on 124, the same character, so both sides
				// agree on the separator.
				List<string> re = PtrToStrList(csumo_var_get_dimension_variables(_corehandle, (IntPtr)p, '|'), 124);
				SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "result count: " + re.Count);
				if (re.Count>0)
				{
					SumoLogger.LogTrace(LogCategory.CORE_COMMUNICATION, "first result: " + re[0]);
				}
				return re;
			}
		}
		#endregion misc

		#region IUnitProvider Members

    /// <summary>
    /// Gets the unit of the given variable
    /// </summary>
    /// <param name="variable">Variable</param>
    /// <returns>Unit string</returns>
    public string GetUnit(Variable variable)
    {
      return CSumo_Model_Get_Variable_Info_Unit(variable.FullName);
    }
    /// <summary>
    /// Full names are looked up first, then names with the symbol; throws if the model has not been
    /// initialised, because both dictionaries are null until then.
    /// </summary>
    public Variable GetVariable(string name)
    {
      // First: Try normal
      if (Variables.ContainsKey(name))
        return Variables[name];
      // Next: Try Sumosymbol
      if (VariablesBySumoSymbols.ContainsKey(name))
        return VariablesBySumoSymbols[name];
      return null;
    }
    #endregion
  }
}
