using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// The L2 Configure Group Class Interface
    /// </summary>
    public interface IL2ConfigureGroup
    {
        /// <summary>
        /// Delegate to Be Called when the Value of the L2 Configure Group is updated.
        /// </summary>
        Action<object> UpdateAction { get; set; }
        /// <summary>
        /// Name of the Configure Group 
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// Description of the Configure Group
        /// </summary>
        string Description { get; set; }
        /// <summary>
        /// List of Items loaded by the Configure Group
        /// </summary>
        IEnumerable<Object> Items { get; set; }

        /// <summary>
        /// Asynchronous Method to Load the Configure Group from Device
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>Returns IResult - if Result Message Failed, otherwise load operation completed.  IResult.Message for device error.</returns>
        Task<IResult> Load(object HSM);
        /// <summary>
        /// Asynchronous Method to Save the Configure Group to Device
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>Returns IResult - if Result Message Failed, otherwise save operation completed.  IResult.Message for device error.</returns>
        Task<IResult> Save(object HSM);
        /// <summary>
        /// Asynchronous Method to Load the Configure Group from EMV Schema File
        /// </summary>
        /// <param name="FileName">Filename and Path to the Configure Group Item to be Loading</param>
        /// <returns>Returns IResult - if Result Message Failed, otherwise load operation completed.  IResult.Message for error.</returns>
        Task<IResult> LoadFromFile(string FileName);
        /// <summary>
        /// Asynchronous Method to Save the Configure Group to EMV Schema File
        /// </summary>
        /// <param name="FileName">Filename and Path of the Configure Group Item to be Saving</param>
        /// <returns>Returns IResult - if Result Message Failed, otherwise save operation completed.  IResult.Message for error.</returns>

        Task<IResult> SaveToFile(string FileName);
        /// <summary>
        /// Asynchronous Method to Load the Configure Item from Device and compare the value of the new value
        /// </summary>
        /// <param name="HSM">HSM Objet</param>
        /// <returns>Returns IResult - if Result Message Failed, otherwise verification operation completed.  IResult.Message for error or if the values do not match.</returns>
        Task<IResult> Verify(object HSM);
        /// <summary>
        /// Non Blocking Method to update the Value of the Configure Group Object
        /// </summary>
        void UpdateValue();
    }

    /// <summary>
    /// L2 Configure Item Class Interface
    /// </summary>
    public interface IL2ConfigureItem
    {
        /// <summary>
        /// Delegate to Be Called when the Value of the L2 Configure Item is updated.
        /// </summary>
        Action<object> UpdateAction { get; set; }
        /// <summary>
        /// Name of the Configure Item 
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// Value of the Configure Item
        /// </summary>
        string Value { get; set; }
        /// <summary>
        /// Description of the Configure Item
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Asynchronous Method to Load the Configure Item from Device
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>Returns IResult - if Result Message Failed, otherwise load operation completed.  IResult.Message for device error.</returns>
        Task<IResult> Load(object HSM);
        /// <summary>
        /// Asynchronous Method to Save the Configure Item to Device
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>Returns IResult - if Result Message Failed, otherwise save operation completed.  IResult.Message for device error.</returns>
        Task<IResult> Save(object HSM);
        /// <summary>
        /// Non Blocking Method to update the Value of the Configure Item Object
        /// </summary>
        void UpdateValue();
    }
}
