using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// The Transaction Class
    /// </summary>
    public interface ITransaction
    {
        /// <summary>
        /// Impplement DataArrived Event Handler to output the IData of the Transaction.
        /// </summary>
        event EventHandler<IData> DataArrived;
        /// <summary>
        /// Sets the Transaction Configuation 
        /// </summary>
        /// <param name="Tag">Tag Value for the Configuration of the Transaction</param>
        /// <param name="Value">Value for the Configuration of the Transaction</param>
        /// <returns>Bool true if the Transaction Configuration Set was successful, otherwise bool false</returns>
        Task<bool> SetConfig(string Tag, string Value);
        /// <summary>
        /// Retrieves the Configuration Value of a Tag 
        /// </summary>
        /// <param name="Tag">Tag Value of the Configuration Value</param>
        /// <returns></returns>
        Task<string> GetConfig(string Tag);

        /// <summary>
        /// Trasaction Options
        /// </summary>
        ITransactionOptions Options { get; set; }
        /// <summary>
        /// Reference to the Online Processor
        /// </summary>
        IOnlineProcessor Processor { get; set; }

        /// <summary>
        /// List of Data Processor to be called after the Tranaction is Completed. 
        /// </summary>
        List<IProcessData> DataProcessor { get; set; }
        /// <summary>
        /// List of HostScreen screen to be displayed.  
        /// </summary>
        List<IEMVHostScreen> Screens { get; set; }

        /// <summary>
        /// Asynchronous Method to Start a Transaction
        /// </summary>
        /// <returns>Returns bool true if succesful, otherwise Failed</returns>
        Task<bool> Start();
        /// <summary>
        /// Asynchronous Method to Stop a Transaction
        /// </summary>
        /// <returns>Returns bool true if succesful, otherwise Failed</returns>
        Task<bool> Stop();

        /// <summary>
        /// Asynchronous Method to Init a Transaction
        /// </summary>
        /// <returns>Returns bool true if succesful, otherwise Failed</returns>
        Task<bool> Init();

        /// <summary>
        /// Boolean Flag indicate the transaction has started
        /// </summary>
        bool Started { get; }
        /// <summary>
        /// HSM Object
        /// </summary>
        object Hsm { get; set; }
    }

    /// <summary>
    /// Trasaction Options Interface Class - specification of options allowed to enable at a transaction layer.
    /// </summary>
    public interface ITransactionOptions
    {
        /// <summary>
        /// Retrieved the list of all available transaction options
        /// </summary>
        /// <returns>IEnumerable<KeyValuePair<string,string>> of all transaction options</returns>
        IEnumerable<KeyValuePair<string,string>> GetOptions();
        /// <summary>
        /// Set the Option to a New Value
        /// </summary>
        /// <param name="Key">Key index identifier of the Transaction Option</param>
        /// <param name="Value">Value the Transaction Option will be set to</param>
        /// <returns>True is the option was set sucessful, otherwise False.</returns>
        bool SetOption(string Key, string Value);
     }
}
