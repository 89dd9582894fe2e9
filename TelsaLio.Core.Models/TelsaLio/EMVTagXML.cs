/*
 * Loads a tag configuration from XML into nested objects and sends its tags to the unit through
 * callbacks supplied by the caller. TagCfg turns each tag, length and value into even-length
 * uppercase hex, and CheckTag drops any entry that lacks a tag or a length. UpdateConfig walks the
 * reader tags, the dynamic reader limit slots, the plain slots and the application groups in that
 * order, sending every tag as its own package. UpdateConfig1 walks the same order but joins each
 * group's tags and sends one package per group. Every send goes through UpdateTag, which calls
 * buildPackage, reads its result and, only on success, passes that package to Update. The walkers
 * stop at the first failed send and return false, and a null config returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;




namespace TelsaLio
{
    /// <summary>
    /// Holds only static methods and nested types and keeps no instance state, so any state carried
    /// from one send to the next lives in the callbacks passed in.
    /// </summary>
    public class  EMVTagXML
    {
        // enum used for setting PackageHeader TagOperation Value 
        private enum TagOperationValue : int
        {
            ReadReaderTag = 0x00,
            ReadAllReaderTag = 0x01,
            ReadApplicationTag = 0x02,
            ReadAllApplicationTag = 0x03,
            WriteReaderTag = 0x04,
            WriteApplicationTag = 0x05,
            ReadDRLTags = 0x06, // Read Dynamic Reader Limit Tags
            WriteDRLTags = 0x07, // Write Dynamic Reader Limit Tags
            ReadAllDRLTags = 0x08, // Read All Dynamic Reader Limit Tags
            FactoryDefault = 0xFF
        }

        // enum used for setting PackageHeader TagType Value
        public enum TagTypeValue : int
        {
            /// <summary>
            /// Passed unchanged as the first argument to both callbacks. The config walkers always
            /// pair Reader with slot 0, and pair Application and DynamicReaderLimits with the
            /// SlotNum of the slot being sent.
            /// </summary>
            Reader = 0x00,
            Application = 0x80,
            DynamicReaderLimits = 0xC0
        }
        
        /// <summary>
        /// Creates the TagTextBox string to be sent to the unit
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        private static string CheckTag(TagCfg tag)
        {
            // An empty return means "skip this entry" to the callers. Both Tag and TagLen must be
            // non-blank, but a blank TagValue is allowed and simply adds nothing to the value
            // part. The tag object itself must not be null.
            if (string.IsNullOrWhiteSpace(tag.Tag))
            {
                return ("");
            }
            if (string.IsNullOrWhiteSpace(tag.TagLen))
            {
                return ("");
            }
            
            // Worked example: Tag "9F 1A", TagLen "2" and TagValue "840" normalise to "9F1A", "02"
            // and "0840", which gives "9F1A020840".
            return (tag.ToString());
        }

        /// <summary>
        /// Joins every entry's ToString without the blank tag or length filter, so an entry with an
        /// empty length still adds its tag and value. An empty array yields an empty string, which
        /// the array UpdateTag then treats as nothing to send.
        /// </summary>
        private static string CheckTag(TagCfg[] tags)
        {
            return (string.Join("", tags.Select(x => x.ToString())));
        }

        /// <summary>
        /// Two-step send. buildPackage receives the type, slot, database and hex text and produces
        /// a package read back through GetResult, and Update then gets the same four arguments plus
        /// that package. Blank text returns false without calling either callback. A failed build
        /// returns false without calling Update. Otherwise the result is whatever Update returns.
        /// </summary>
        internal static bool UpdateTag(TagCfg tag, TagTypeValue tagType, int slot, int database,
            CallbackOperation<TagTypeValue, int, int, string, string> buildPackage,
            CallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            string tagText = CheckTag(tag);// check parameters and return formated string
            if (!string.IsNullOrWhiteSpace(tagText))
            {
                bool success = buildPackage.Invoke(tagType, slot, database,  tagText);
                // GetResult is read before success is tested, so it is called even after a failed
                // build; in that case its value is discarded.
                string package = buildPackage.GetResult();
                if (success)
                {
                    // Update receives the same text that was built, so it can log or compare the
                    // text against the package.
                    return Update.Invoke(tagType, slot, database, tagText, package);
                }
            }
            return (false);
        }

        /// <summary>
        /// Same flow as the synchronous TagCfg overload, except that only the Update step is
        /// awaited; the package is still built synchronously.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> UpdateTag(TagCfg tag, TagTypeValue tagType, int slot, int database,
            CallbackOperation<TagTypeValue, int, int, string, string> buildPackage,
            AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            string tagText = CheckTag(tag);// check parameters and return formated string
            if (!string.IsNullOrWhiteSpace(tagText))
            {
                bool success = buildPackage.Invoke(tagType, slot, database, tagText);
                string package = buildPackage.GetResult();
                if (success)
                {
                    return await Update.Invoke(tagType, slot, database, tagText, package);
                }
            }
            return (false);
        }

        /// <summary>
        /// Both steps are awaited. GetResult is read only after the awaited build has finished, so
        /// the package it returns belongs to this call.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> UpdateTag(TagCfg tag, TagTypeValue tagType, int slot, int database,
            AsyncCallbackOperation<TagTypeValue, int, int, string, string> buildPackage,
            AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            string readerTag = CheckTag(tag);// check parameters and return formated string
            if (!string.IsNullOrWhiteSpace(readerTag))
            {
                bool success = await buildPackage.Invoke(tagType, slot, database,  readerTag);
                string package = buildPackage.GetResult();
                if (success)
                {
                    return await Update.Invoke(tagType, slot, database, readerTag, package);
                }
            }
            return (false);
        }

        /// <summary>
        /// Sends the whole array as one joined hex string in a single package. The array must not
        /// be null, because CheckTag enumerates it before any test is made.
        /// </summary>
        internal static bool UpdateTag(TagCfg[] tag, TagTypeValue tagType, int slot, int database,
            CallbackOperation<TagTypeValue, int, int, string, string> buildPackage,
            CallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            string tagText = CheckTag(tag);// check parameters and return formated string
            if (!string.IsNullOrWhiteSpace(tagText))
            {
                bool success = buildPackage.Invoke(tagType, slot, database,  tagText);
                string package = buildPackage.GetResult();
                if (success)
                {
                    return Update.Invoke(tagType, slot, database, tagText, package);
                }
            }
            return (false);
        }

        /// <summary>
        /// Array version with an awaited Update and a synchronous build; otherwise it returns false
        /// in the same cases as the synchronous array overload.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> UpdateTag(TagCfg[] tag, TagTypeValue tagType, int slot, int database,
            CallbackOperation<TagTypeValue, int, int, string, string> buildPackage,
            AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            string tagText = CheckTag(tag);// check parameters and return formated string
            if (!string.IsNullOrWhiteSpace(tagText))
            {
                bool success = buildPackage.Invoke(tagType, slot, database, tagText);
                string package = buildPackage.GetResult();
                if (success)
                {
                    return await Update.Invoke(tagType, slot, database,  tagText, package);
                }
            }
            return (false);
        }

        /// <summary>
        /// Takes text that is already formatted, which lets UpdateConfig send one tag at a time and
        /// UpdateConfig1 send whole joined groups. The only check here is for blank text.
        /// </summary>
        internal static bool UpdateTag(string tag, TagTypeValue tagType, int slot, int database,
            CallbackOperation<TagTypeValue, int, int, string, string> buildPackage,
            CallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            if (!string.IsNullOrWhiteSpace(tag))
            {
                bool success = buildPackage.Invoke(tagType, slot, database, tag);
                string package = buildPackage.GetResult();
                if (success)
                {
                    return Update.Invoke(tagType, slot, database, tag, package);
                }
            }
            return (false);
        }

        /// <summary>
        /// Awaited Update with a synchronous build. UpdateConfig and UpdateConfig1 pick this
        /// overload when only Update is asynchronous.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> UpdateTag(string tag, TagTypeValue tagType, int slot, int database,
            CallbackOperation<TagTypeValue, int, int, string, string> buildPackage,
            AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            if (!string.IsNullOrWhiteSpace(tag))
            {
                bool success = buildPackage.Invoke(tagType, slot, database, tag);
                string package = buildPackage.GetResult();
                if (success)
                {
                    return await Update.Invoke(tagType, slot, database, tag, package);
                }
            }
            return (false);
        }

        /// <summary>
        /// Fully asynchronous string version, chosen by the walkers when both callbacks are
        /// asynchronous.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> UpdateTag(string tag, TagTypeValue tagType, int slot, int database,
            AsyncCallbackOperation<TagTypeValue, int, int, string, string> buildPackage,
            AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            if (!string.IsNullOrWhiteSpace(tag))
            {
                bool success = await buildPackage.Invoke(tagType, slot, database, tag);
                string package = buildPackage.GetResult();
                if (success)
                {
                    return await Update.Invoke(tagType, slot, database, tag, package);
                }
            }
            return (false);
        }

        /// <summary>
        /// Hands the TagCfg object itself to both callbacks instead of hex text, so the callbacks
        /// do their own formatting. Only Tag is tested here; the UpdateConfig that calls this has
        /// already filtered out entries with a blank length through CheckTag.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> UpdateTag(TagCfg tag, TagTypeValue tagType, int slot, int database,
            AsyncCallbackOperation< TagTypeValue, int, int, TagCfg, string> buildPackage,
            AsyncCallbackOperation<TagTypeValue, int, int, TagCfg, string, bool> Update)
        {
            if (!string.IsNullOrWhiteSpace(tag.Tag))
            {
                bool success = await buildPackage.Invoke(tagType, slot, database, tag);
                string package = buildPackage.GetResult();
                if (success)
                {
                    return await Update.Invoke(tagType, slot, database, tag, package);
                }
            }
            return (false);
        }

        /// <summary>
        /// Passes the array object to both callbacks unformatted. A null or empty array returns
        /// false, so an empty group counts as a failure here, whereas the string overloads skip
        /// such a group.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> UpdateTag(TagCfg[] tag, TagTypeValue tagType, int slot, int database,
            AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string> buildPackage,
            AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string, bool> Update)
        {
            // On an array, LINQ Count() gives the same number as Length.
            if (tag != null && tag.Count() > 0)
            {
                bool success = await buildPackage.Invoke(tagType,slot,database,  tag);
                string package = buildPackage.GetResult();
                if (success)
                {
                    return await Update.Invoke(tagType, slot, database, tag, package);
                }
            }
            return (false);
        }

        /// <summary>
        /// Sends each accepted tag in its own package, in fixed order: reader tags, then DRL slots,
        /// then plain slots, then the slots inside each ApplicationTagCfg. The first failed send
        /// returns false at once, so later tags are not sent and earlier ones stay applied.
        /// </summary>
        public static bool UpdateConfig(TAGconfig config, CallbackOperation<TagTypeValue, int, int, string, string> buildPackage, CallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            if (config != null)
            {
                // Database number taken from PaymentBrandGroupID and used for every package in
                // this call. For example, "3" or " 3 " gives 3, while "A1", "3.0" or a value
                // beyond int range makes int.Parse throw and leaves 0.
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try { database = int.Parse((config.PaymentBrandGroupID)); }
                    catch { /*if invalid dabase value use zero*/ }
                }

                string formatedTag = "";

                if (config.ReaderTag != null)
                {
                    foreach (TagCfg cfg in config.ReaderTag)
                    {
                        // CheckTag's result is reused in the next test, so each entry is formatted
                        // once.
                        formatedTag = CheckTag(cfg);// check parameters and return formated string
                        // The && short-circuits, so UpdateTag runs only for non-blank text. A
                        // rejected entry is therefore skipped rather than counted as a failure.
                        if (!string.IsNullOrWhiteSpace(formatedTag) && !UpdateTag(formatedTag, TagTypeValue.Reader, 0, database, buildPackage, Update))
                        {
                            return (false);
                        }                  
                    }
                }
                // DRL tags are sent with TagTypeValue.DynamicReaderLimits and the slot's own
                // SlotNum, one call per tag.
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        formatedTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            formatedTag = CheckTag(cfg);// check parameters and return formated string
                            if (!string.IsNullOrWhiteSpace(formatedTag) && !UpdateTag(formatedTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, buildPackage, Update))
                            {
                                return (false);
                            }
                        }
                    }
                }
                // Plain slot tags are sent as Application type under their SlotNum.
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        formatedTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            formatedTag = CheckTag(cfg);// check parameters and return formated string
                            if (!string.IsNullOrWhiteSpace(formatedTag) && !UpdateTag(formatedTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                            {
                                return (false);
                            }
                        }
                    }
                }
                // These are sent as Application type exactly like SlotApplTag. A slot number that
                // appears in both lists therefore has its tags sent twice, first from Slots and
                // then from here.
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg cfg in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in cfg.SlotApplTag)
                        {
                            formatedTag = "";
                            foreach (EMVTagXML.TagCfg acfg in slot.ApplTag)
                            {
                                formatedTag = CheckTag(acfg);// check parameters and return formated string
                                if (!string.IsNullOrWhiteSpace(formatedTag) && !UpdateTag(formatedTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                                {
                                    return (false);
                                }
                            }
                        }
                    }
                }
            }

            // Also reached when config is null, so a null config, or one whose lists are all null,
            // reports success with nothing sent.
            return (true);
        }        

        /// <summary>
        /// Same walk as the synchronous UpdateConfig. Each await completes one tag's send before
        /// the next tag is formatted, so packages go out strictly one at a time in config order.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> UpdateConfig(TAGconfig config, CallbackOperation<TagTypeValue, int, int, string, string> buildPackage, AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try { database = int.Parse((config.PaymentBrandGroupID)); }
                    catch { /*if invalid dabase value use zero*/ }
                }

                string formatedTag = "";

                if (config.ReaderTag != null)
                {
                    foreach (TagCfg cfg in config.ReaderTag)
                    {
                        formatedTag = CheckTag(cfg);// check parameters and return formated string
                        if (!string.IsNullOrWhiteSpace(formatedTag))
                        {
                            // Binds to the string overload that has a synchronous build and an
                            // awaited Update.
                            if (!await UpdateTag(formatedTag, TagTypeValue.Reader, 0, database, buildPackage, Update))
                            {
                                return (false);
                            }
                        }
                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        formatedTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            formatedTag = CheckTag(cfg);// check parameters and return formated string
                            if (!string.IsNullOrWhiteSpace(formatedTag))
                            {
                                // Uses the same slot number and database rule as the synchronous
                                // walk; only the awaiting differs.
                                if (! await  UpdateTag(formatedTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, buildPackage, Update))
                                {
                                    return (false);
                                }
                            }
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        formatedTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            formatedTag = CheckTag(cfg);// check parameters and return formated string
                            if (!string.IsNullOrWhiteSpace(formatedTag))
                            {
                                if (!await UpdateTag(formatedTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                                {
                                    return (false);
                                }
                            }
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg cfg in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in cfg.SlotApplTag)
                        {
                            formatedTag = "";
                            foreach (EMVTagXML.TagCfg acfg in slot.ApplTag)
                            {
                                formatedTag = CheckTag(acfg);// check parameters and return formated string
                                if (!string.IsNullOrWhiteSpace(formatedTag))
                                {
                                    if (!await UpdateTag(formatedTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                                    {
                                        return (false);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return (true);
        }

        /// <summary>
        /// Both callbacks are asynchronous. The order, the skipping of rejected entries and the
        /// stop on the first failure are all the same as in the other per-tag walks.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> UpdateConfig(TAGconfig config, AsyncCallbackOperation<TagTypeValue, int, int, string, string> buildPackage, AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try { database = int.Parse((config.PaymentBrandGroupID)); }
                    catch { /*if invalid dabase value use zero*/ }
                }

                string formatedTag = "";

                if (config.ReaderTag != null)
                {
                    foreach (TagCfg cfg in config.ReaderTag)
                    {
                        formatedTag = CheckTag(cfg);// check parameters and return formated string
                        if (!string.IsNullOrWhiteSpace(formatedTag))
                        {
                            if (!await UpdateTag(formatedTag, TagTypeValue.Reader, 0, database, buildPackage, Update))
                            {
                                return (false);
                            }
                        }
                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        formatedTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            formatedTag = CheckTag(cfg);// check parameters and return formated string
                            if (!string.IsNullOrWhiteSpace(formatedTag))
                            {
                                if (!await UpdateTag(formatedTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, buildPackage, Update))
                                {
                                    return (false);
                                }
                            }
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        formatedTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            formatedTag = CheckTag(cfg);// check parameters and return formated string
                            if (!string.IsNullOrWhiteSpace(formatedTag))
                            {
                                if (!await UpdateTag(formatedTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                                {
                                    return (false);
                                }
                            }
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg cfg in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in cfg.SlotApplTag)
                        {
                            formatedTag = "";
                            foreach (EMVTagXML.TagCfg acfg in slot.ApplTag)
                            {
                                formatedTag = CheckTag(acfg);// check parameters and return formated string
                                if (!string.IsNullOrWhiteSpace(formatedTag))
                                {
                                    if (!await UpdateTag(formatedTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                                    {
                                        return (false);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return (true);
        }

        /// <summary>
        /// Uses CheckTag only as a filter and passes the TagCfg object on, so buildPackage and
        /// Update see the raw fields. The order and the stop on the first failure match the string
        /// walks.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> UpdateConfig(TAGconfig config, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg, string> buildPackage, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg, string, bool> Update)
        {
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try { database = int.Parse((config.PaymentBrandGroupID)); }
                    catch { /*if invalid dabase value use zero*/ }
                }

                if (config.ReaderTag != null)
                {
                    foreach (TagCfg cfg in config.ReaderTag)
                    {
                        // The formatted text is thrown away; only whether it is blank decides if
                        // the entry is sent, which keeps entries with a blank length out of the
                        // TagCfg UpdateTag.
                        if (!string.IsNullOrWhiteSpace(CheckTag(cfg)))
                        {
                            if (!await UpdateTag(cfg, TagTypeValue.Reader, 0, database, buildPackage, Update))
                            {
                                return (false);
                            }
                        }
                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            if (!string.IsNullOrWhiteSpace(CheckTag(cfg)))
                            {
                                if (!await UpdateTag(cfg, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, buildPackage, Update))
                                {
                                    return (false);
                                }
                            }
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            if (!string.IsNullOrWhiteSpace(CheckTag(cfg)))
                            {
                                if (!await UpdateTag(cfg, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                                {
                                    return (false);
                                }
                            }
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg cfg in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in cfg.SlotApplTag)
                        {
                            foreach (EMVTagXML.TagCfg acfg in slot.ApplTag)
                            {
                                if (!string.IsNullOrWhiteSpace(CheckTag(acfg)))
                                {
                                    if (! await UpdateTag(acfg, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                                    {
                                        return (false);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return (true);
        }

        /// <summary>
        /// Batches instead of sending each tag alone. All reader tags join into one string and each
        /// slot's tags into another, so there is one package for the reader group plus one per
        /// slot. For example, two reader tags that format to "DF01010A" and "DF020100" give a
        /// single call with "DF01010ADF020100".
        /// </summary>
        public static bool UpdateConfig1(TAGconfig config, CallbackOperation<TagTypeValue, int, int, string, string> buildPackage, CallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try { database = int.Parse((config.PaymentBrandGroupID)); }
                    catch { /*if invalid dabase value use zero*/ }
                }

                // Accumulates across the loop below. A rejected entry adds an empty string, so it
                // drops out of the join without disturbing the entries next to it.
                string readerTag = "";
                
                if (config.ReaderTag != null)
                {
                    foreach (TagCfg cfg in config.ReaderTag)
                    {
                        readerTag += CheckTag(cfg);// check parameters and return formated string
                    }
                    // The reader group is sent once, after the loop. If every reader tag was
                    // rejected, the text is blank and the group is skipped rather than treated as
                    // failed.
                    if (!string.IsNullOrWhiteSpace(readerTag) && !UpdateTag(readerTag, TagTypeValue.Reader, 0, database, buildPackage, Update))
                    {
                       return (false);
                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        // Declared inside the slot loop, so each slot starts empty and one slot's
                        // tags never leak into another slot's package.
                        string drlTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            drlTag += CheckTag(cfg);// check parameters and return formated string
                        }
                        if (!string.IsNullOrWhiteSpace(drlTag) && !UpdateTag(drlTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, buildPackage, Update))
                        {
                            return (false);
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        string slotTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            slotTag += CheckTag(cfg);// check parameters and return formated string
                        }
                        // Each plain slot becomes one Application package under its SlotNum; a
                        // slot whose tags were all rejected sends nothing.
                        if (!string.IsNullOrWhiteSpace(slotTag) && !UpdateTag(slotTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                        {
                            return (false);
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg cfg in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in cfg.SlotApplTag)
                        {
                            // Reset for each slot of each group, so two slots in the same
                            // ApplicationTagCfg still produce separate packages.
                            string applTag = "";
                            foreach (EMVTagXML.TagCfg acfg in slot.ApplTag)
                            {
                                applTag += CheckTag(acfg);// check parameters and return formated string
                            }
                            if (!string.IsNullOrWhiteSpace(applTag) && !UpdateTag(applTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                            {
                                return (false);
                             }
                        }
                    }
                }
            }

            return (true);
        }

        /// <summary>
        /// Batched walk with a synchronous build and an awaited Update. Each group's package
        /// finishes before the next group is joined.
        /// </summary>
        public static async  System.Threading.Tasks.Task<bool> UpdateConfig1(TAGconfig config, CallbackOperation<TagTypeValue, int, int, string, string> buildPackage, AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try { database = int.Parse((config.PaymentBrandGroupID)); }
                    catch { /*if invalid dabase value use zero*/ }
                }

                string readerTag = "";

                if (config.ReaderTag != null)
                {
                    foreach (TagCfg cfg in config.ReaderTag)
                    {
                        readerTag += CheckTag(cfg);// check parameters and return formated string
                    }
                    if (!string.IsNullOrWhiteSpace(readerTag) && ! await UpdateTag(readerTag, TagTypeValue.Reader, 0, database, buildPackage, Update))
                    {
                        return (false);
                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        string drlTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            drlTag += CheckTag(cfg);// check parameters and return formated string
                        }
                        if (!string.IsNullOrWhiteSpace(drlTag) && ! await UpdateTag(drlTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, buildPackage, Update))
                        {
                            return (false);
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        string slotTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            slotTag += CheckTag(cfg);// check parameters and return formated string
                        }
                        if (!string.IsNullOrWhiteSpace(slotTag) && !await UpdateTag(slotTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                        {
                            return (false);
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg cfg in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in cfg.SlotApplTag)
                        {
                            string applTag = "";
                            foreach (EMVTagXML.TagCfg acfg in slot.ApplTag)
                            {
                                applTag += CheckTag(acfg);// check parameters and return formated string
                            }
                            if (!string.IsNullOrWhiteSpace(applTag) && !await UpdateTag(applTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                            {
                                return (false);
                            }
                        }
                    }
                }
            }
            return (true);
        }

        /// <summary>
        /// Batched walk with both callbacks awaited; the grouping and the stop on the first failure
        /// match the synchronous UpdateConfig1.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> UpdateConfig1(TAGconfig config, AsyncCallbackOperation<TagTypeValue, int, int, string, string> buildPackage, AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> Update)
        {
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try { database = int.Parse((config.PaymentBrandGroupID)); }
                    catch { /*if invalid dabase value use zero*/ }
                }

                string readerTag = "";

                if (config.ReaderTag != null)
                {
                    foreach (TagCfg cfg in config.ReaderTag)
                    {
                        readerTag += CheckTag(cfg);// check parameters and return formated string
                    }
                    if (!string.IsNullOrWhiteSpace(readerTag) && !await UpdateTag(readerTag, TagTypeValue.Reader, 0, database, buildPackage, Update))
                    {
                        return (false);
                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        string drlTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            drlTag += CheckTag(cfg);// check parameters and return formated string
                        }
                        if (!string.IsNullOrWhiteSpace(drlTag) && ! await UpdateTag(drlTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, buildPackage, Update))
                        {
                            return (false);
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        string slotTag = "";
                        foreach (EMVTagXML.TagCfg cfg in slot.ApplTag)
                        {
                            slotTag += CheckTag(cfg);// check parameters and return formated string
                        }
                        if (!string.IsNullOrWhiteSpace(slotTag) && !await UpdateTag(slotTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                        {
                            return (false);
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg cfg in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in cfg.SlotApplTag)
                        {
                            string applTag = "";
                            foreach (EMVTagXML.TagCfg acfg in slot.ApplTag)
                            {
                                applTag += CheckTag(acfg);// check parameters and return formated string
                            }
                            if (!string.IsNullOrWhiteSpace(applTag) && ! await UpdateTag(applTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                            {
                                return (false);
                            }
                        }
                    }
                }
            }
            return (true);
        }

        /// <summary>
        /// Hands each group's TagCfg array straight to the callbacks with no CheckTag filtering, so
        /// entries with a blank tag or length reach buildPackage unchanged. Because the array
        /// UpdateTag fails on a null or empty array, an empty group ends the whole call with false
        /// instead of being skipped.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> UpdateConfig1(TAGconfig config, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string> buildPackage, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string, bool> Update)
        {
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try { database = int.Parse((config.PaymentBrandGroupID)); }
                    catch { /*if invalid dabase value use zero*/ }
                }                

                if (config.ReaderTag != null)
                {
                    // One call covers every reader tag, which matches the batching of the string
                    // version of UpdateConfig1.
                    if (!await UpdateTag(config.ReaderTag, TagTypeValue.Reader, 0, database, buildPackage, Update))
                    {
                        return (false);
                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        if (!await UpdateTag(slot.ApplTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, buildPackage, Update))
                        {
                            return (false);
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        if (!await UpdateTag(slot.ApplTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                        {
                            return (false);
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg cfg in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in cfg.SlotApplTag)
                        {
                            if (!await UpdateTag(slot.ApplTag, TagTypeValue.Application, slot.SlotNum, database, buildPackage, Update))
                            {
                                return (false);
                            }
                        }
                    }
                }
            }
            // A null config skips every branch and reports success.
            return (true);
        }


        ///<summary>
        /// GenericTagConfigsType
        ///</summary>
        ///
        public class TAGconfig
        {

            /// <summary>
            /// Gets or sets the PaymentBrandGroupID property.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute("PaymentBrandGroupID")]
            public string PaymentBrandGroupID;

            /// <summary>
            /// Gets or sets the PaymentBrandGroupDescription property.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute("PaymentBrandGroupDescription")]
            public string PaymentBrandGroupDescription;

            /// <summary>
            /// Gets or sets the ReaderTag property.
            /// </summary>
            [System.Xml.Serialization.XmlArray("ReaderTags")]
            [System.Xml.Serialization.XmlArrayItem("ReaderTag", typeof(TagCfg))]
            public TagCfg[] ReaderTag;

            /// <summary>
            /// Application tags per slot, read from the &lt;Slots&gt; element with one
            /// &lt;SlotApplTag&gt; child per slot; the walkers send these as
            /// TagTypeValue.Application.
            /// </summary>
            [System.Xml.Serialization.XmlArray("Slots")]
            [System.Xml.Serialization.XmlArrayItem("SlotApplTag", typeof(SlotApplTagCfg))]
            public SlotApplTagCfg[] SlotApplTag;

            /// <summary>
            /// Same shape as Slots but read from &lt;DynamicReaderLimitsTagCfg&gt;. The walkers
            /// send these with TagTypeValue.DynamicReaderLimits, and ToTagList prefixes their keys
            /// with "DRL-".
            /// </summary>
            [System.Xml.Serialization.XmlArray("DynamicReaderLimitsTagCfg")]
            [System.Xml.Serialization.XmlArrayItem("SlotApplTag", typeof(SlotApplTagCfg))]
            public SlotApplTagCfg[] DRLSlotApplTag;

            /// <summary>
            /// Gets or sets the ApplicationTag property.
            /// </summary>
            [System.Xml.Serialization.XmlElement("ApplicationTagCfg")]
            public ApplicationTagCfg[] ApplicationTagCfgs;

            /// <summary>
            /// Any exception during deserialization, such as malformed XML, is swallowed and turned
            /// into null, so callers must check for null. Passing that null to UpdateConfig or
            /// UpdateConfig1 returns true with nothing sent. The reader is left open for the caller
            /// to close.
            /// </summary>
            public static TAGconfig fromReader(System.IO.StreamReader rdr)
            {

                try
                {
                    // No XmlRoot attribute renames the type, so the document's root element must
                    // be named TAGconfig.
                    XmlSerializer ser = new XmlSerializer(typeof(TAGconfig));
                    return ((TAGconfig)(ser.Deserialize(rdr)));
                }
                catch (System.Exception)
                {
                }

                return (null);
            }

            /// <summary>
            /// The file is opened outside fromReader's try block, so a missing or unreadable file
            /// throws. Only content that fails to deserialize becomes null. The using block closes
            /// the file once reading is done.
            /// </summary>
            public static TAGconfig fromFile(string FileName)
            {
                using (var reader = new System.IO.StreamReader(FileName))
                    return (fromReader(reader));
            }

            /// <summary>
            /// The bytes returned by utils.HexStringToByteArray are read as an XML document.
            /// StreamReader honours a byte-order mark and otherwise decodes the bytes as UTF-8.
            /// </summary>
            public static TAGconfig fromHexString(string Hex)
            {
                return (fromReader(new System.IO.StreamReader(new System.IO.MemoryStream(utils.HexStringToByteArray(Hex)))));
            }

            /// <summary>
            /// Creates or overwrites fileName and writes this object with the same element and
            /// attribute names that fromFile reads, so a saved file loads back through fromFile.
            /// </summary>
            public void ToXMLFile(string fileName)
            {
                XmlSerializer writer = new XmlSerializer(typeof(TAGconfig));
                System.IO.StreamWriter file = new System.IO.StreamWriter(fileName);

                writer.Serialize(file, this);
                file.Close();
            }

            /// <summary>
            /// Flattens the tags into ordered (key, value) pairs with normalised hex, in the same
            /// group order the walkers use. TagLen is left out, and nothing is filtered, so entries
            /// that CheckTag would reject are still listed.
            /// </summary>
            public List<KeyValuePair<string, string>> ToTagList()
            {
                List<KeyValuePair<string, string>> configTags = new List<KeyValuePair<string, string>>();

                if (ReaderTag != null)
                {
                    foreach (TagCfg cfg in ReaderTag)
                    {
                        // Reader tag keys are the bare normalised tag, for example "9F1A".
                        configTags.Add(cfg.ToKeyValuePair());
                    }
                }
                if (DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in DRLSlotApplTag)
                    {
                        foreach (TagCfg cfg in slot.ApplTag)
                        {
                            KeyValuePair<string, string> tagKVP = cfg.ToKeyValuePair();
                            // For example, slot 2 with tag "9f1a" gives the key "DRL-2-9F1A",
                            // which keeps DRL keys apart from the plain slot keys.
                            configTags.Add(new KeyValuePair<string, string>("DRL-" + slot.SlotNum.ToString() + "-" + tagKVP.Key, tagKVP.Value));
                        }
                    }
                }
                if (SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in SlotApplTag)
                    {
                        foreach (TagCfg cfg in slot.ApplTag)
                        {
                            KeyValuePair<string, string> tagKVP = cfg.ToKeyValuePair();
                            // For example, slot 2 with tag "9F1A" gives "2-9F1A". Slots and
                            // ApplicationTagCfg entries for the same slot and tag produce
                            // identical keys, and the list keeps both.
                            configTags.Add(new KeyValuePair<string, string>(slot.SlotNum.ToString() + "-" + tagKVP.Key, tagKVP.Value));
                        }
                    }
                }
                if (ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg appl in ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in appl.SlotApplTag)
                        {
                            foreach (TagCfg cfg in slot.ApplTag)
                            {
                                KeyValuePair<string, string> tagKVP = cfg.ToKeyValuePair();
                                configTags.Add(new KeyValuePair<string, string>(slot.SlotNum.ToString() + "-" + tagKVP.Key, tagKVP.Value));
                            }
                        }
                    }
                }

                return (configTags);
            }
        }
        /// 
        /// ApplicationTagCfg 
        /// 
        public class ApplicationTagCfg
        {
            /// <summary>
            /// Backing field for SlotApplTag; it stays null when the XML has no SlotApplTag
            /// children.
            /// </summary>
            private SlotApplTagCfg[] _SlotApplTag;

            /// <summary>
            /// Unlike TAGconfig.SlotApplTag, these slots are repeated &lt;SlotApplTag&gt; elements
            /// directly under &lt;ApplicationTagCfg&gt;, with no wrapping element.
            /// </summary>
            [System.Xml.Serialization.XmlElement("SlotApplTag")]
            public SlotApplTagCfg[] SlotApplTag
            {
                get { return _SlotApplTag; }
                set { _SlotApplTag = value; }
            }
            private string _EMVTagGroupDesc;

            /// <summary>
            /// Read as an attribute of &lt;ApplicationTagCfg&gt;; none of the update or list
            /// methods here read it.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute("EMVTagGroupDesc")]
            public string EMVTagGroupDesc
            {
                get { return _EMVTagGroupDesc; }
                set { _EMVTagGroupDesc = value; }
            }
        }

        ///
        /// TagCfg 
        ///         
        public class TagCfg
        {
            /// <summary>
            /// The fields have no XML attributes, so XmlSerializer maps them to child elements
            /// named Tag, TagLen and TagValue. With their initial values, a missing element still
            /// reads as empty text rather than null.
            /// </summary>
            public string Tag = "";
            public string TagLen = "";
            public string TagValue = "";

            /// <summary>
            /// Normalises one hex field: null or blank becomes empty, whitespace and line breaks
            /// are removed, letters are uppercased, and odd lengths get a leading zero.
            /// </summary>
            private string CheckValue(string v)
            {
                if (string.IsNullOrWhiteSpace(v))
                {
                    v = "";
                }

                // For example, " 9f 1a\r\n" becomes "9F1A", since the Replace calls together
                // remove every space, tab, carriage return and line feed.
                string value = v.Replace(" ", "")
                    .Replace(Environment.NewLine, "")
                    .Replace("\t", "")
                    .Replace("\n", "")
                    .Replace("\r", "")
                    .ToUpper();

                // Padding on the left keeps every part in whole bytes: "2" becomes "02" and "840"
                // becomes "0840", while "0A" stays unchanged.
                if (value.Length % 2 == 1)
                {
                    return ("0" + value);
                }
                return (value);
            }

            /// <summary>
            /// Tag, length and value are each normalised on their own and then concatenated. The
            /// length is written as supplied in TagLen, not computed from the value.
            /// </summary>
            public override string ToString()
            {
                string tagLen = this.TagLen;

                return (CheckValue(this.Tag) + CheckValue(tagLen) + CheckValue(this.TagValue));
            }

            /// <summary>
            /// Omits TagLen and keys the pair on the normalised tag; ToTagList builds its entries
            /// from this pair.
            /// </summary>
            public KeyValuePair<string, string> ToKeyValuePair()
            {
                return (new KeyValuePair<string, string>(CheckValue(this.Tag), CheckValue(this.TagValue)));
            }

        }

        /// 
        /// SlotApplTagCfg 
        ///
        public class SlotApplTagCfg
        {
            /// <summary>
            /// Gets or sets the SlotNum property.
            /// </summary>
            public int SlotNum;

            /// <summary>
            /// Gets or sets the ApplTag property.
            /// </summary>
            [System.Xml.Serialization.XmlArray("ApplTags")]
            [System.Xml.Serialization.XmlArrayItem("ApplTag", typeof(TagCfg))]
            public TagCfg[] ApplTag;
        }

        /// <summary>
        /// Both fields start as empty strings, so a new instance, or one deserialized without those
        /// elements, reads as empty text rather than null.
        /// </summary>
        public class PaymentBrandGroupCfg
        {
            public string PaymentBrandName = "";
            public string PaymentBrandValue = "";
        }
    }
}
