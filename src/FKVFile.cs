using System;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;

namespace QuaviNo
{
    /**
     * The FKVFile class object stores all of the activation file values 
     */
    public class FKVFile
    {

        // the verified validation status of the activation
        public bool isValidated = false;
        /// <summary>
        /// When set, Equals compares the add-on fields and ToString writes them. When clear on both
        /// sides, add-ons are ignored.
        /// </summary>
        public bool isAddonValidated = false;

        public string filePath;
        public string paymentId;
        public string name;
        public string company;
        public string platformTag;
        public string platformVersion;
        public string softwareTag;
        public string softwareId;
        public string softwareVersion;
        public string macAddresses;
        public string key;
        public string addons;
        public string addon_key;
        public bool locked;

        // the private contructor, should not be used directly
        private FKVFile()
        {
        
        }

        // create an FKV from a web response
        public static FKVFile InitWithResponse(string response)
        {

            // GENERATE NEW FKV OBJECT
            FKVFile file = new FKVFile();
            file.key = WebActivation.GetXmlElementContents("key", response);

            
            // The message holds the fields joined by " RMS ". The two literal substrings are
            // removed first so they do not end up inside a field.
            String mssg = WebActivation.GetXmlElementContents("message", response);

            // strip the false keys
            mssg = mssg.Replace("a2730f87d668c0a055a ", "");
            mssg = mssg.Replace(" z090sfdu0sd0f ", "");

            // split the keys by the remaining separator
            string[] messageParts = mssg.Split(new string[] { " RMS " }, StringSplitOptions.RemoveEmptyEntries);

            // check for a valid return length
            if (messageParts.Length >= 8)
            {
                // return results to the object
                file.name = messageParts[0];
                // Fields beyond index 7 are ignored. With fewer than eight parts, all of these
                // fields, softwareId included, stay null and locked stays false.
                file.company = messageParts[1];
                file.platformTag = messageParts[2];
                file.platformVersion = messageParts[3];
                file.softwareTag = messageParts[4];
                file.softwareVersion = messageParts[5];
                file.macAddresses = messageParts[6];
                file.paymentId = messageParts[7];
                // A record built from a server response is always locked. A record read from a
                // file is locked only when macAddresses is longer than 6 characters.
                file.locked = true;

                // fill in software id based on software tag
                // returned from the activation server
                // this ensures it doesnt change microscope type
                file.softwareId = WebActivation.GetSoftwareId(file.softwareTag);

            }

            // The server sends add-ons under addon_message, but saved files use addons, matching
            // the tag written by ToString.
            file.addon_key = WebActivation.GetXmlElementContents("addon_key", response);
            file.addons = WebActivation.GetXmlElementContents("addon_message", response);

            return file;
        }

        // CREATE FKV WITH FILE CONTENTS
        public static FKVFile InitWithFileContents(string fileContents)
        {
            // GENERATE NEW FKV OBJECT
            FKVFile file = new FKVFile();

            // RETURN RESULTS TO THE OBJECT

            // grab the name
            file.name = WebActivation.GetXmlElementContents("name", fileContents);

            // grab the company
            file.company = WebActivation.GetXmlElementContents("company", fileContents);

            // grab the platform ID
            file.platformTag = WebActivation.GetXmlElementContents("platform_id", fileContents);

            // grab the platform version
            file.platformVersion = WebActivation.GetXmlElementContents("platform_version", fileContents);

            // grab the software ID
            file.softwareTag = WebActivation.GetXmlElementContents("software_id", fileContents);
            
            // grab the software version
            file.softwareVersion = WebActivation.GetXmlElementContents("software_version", fileContents);

            // grab the mac addresses
            file.macAddresses = WebActivation.GetXmlElementContents("mac_address", fileContents);

            // grab the notification number
            file.paymentId = WebActivation.GetXmlElementContents("notification", fileContents);

            // grab the main key
            file.key = WebActivation.GetXmlElementContents("key", fileContents);

            // LOCK DETERMINATION
            file.locked = file.macAddresses.Length > 6;

            // fill in software id based on software tag
            // returned from the activation server
            // this ensures it doesnt change microscope type
            file.softwareId = WebActivation.GetSoftwareId(file.softwareTag);

            // SOFTWARE ADD-ONS
            file.addon_key = WebActivation.GetXmlElementContents("addon_key", fileContents);
            // This reads the addons tag that ToString writes, so a saved file round-trips, but
            // only when isAddonValidated was set at save time.
            file.addons = WebActivation.GetXmlElementContents("addons", fileContents);

            // return the object while it goes out of scope
            return file;
        }


        // CLASS METHODS BELOW -------------------------

        // used to set the file location
        public void SetFilePath(String filePath)
        {
            this.filePath = filePath;
        }

        // equals method
        public override Boolean Equals(Object obj)
        {

            //Check for null and compare run-time types.
            if ((obj == null) || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                // The cast cannot fail because the run-time types were just checked.
                FKVFile fkv = (FKVFile)obj;
                // All comparisons are ordinal and case-sensitive. Every compared field must be
                // non-null on this instance, or the call throws. filePath, locked and isValidated
                // are not compared. Add-ons must match when either side is add-on validated.
                return (paymentId.Equals(fkv.paymentId, StringComparison.Ordinal) &&
                name.Equals(fkv.name, StringComparison.Ordinal) &&
                company.Equals(fkv.company, StringComparison.Ordinal) &&
                platformTag.Equals(fkv.platformTag, StringComparison.Ordinal) &&
                platformVersion.Equals(fkv.platformVersion, StringComparison.Ordinal) &&
                softwareTag.Equals(fkv.softwareTag, StringComparison.Ordinal) &&
                softwareId.Equals(fkv.softwareId, StringComparison.Ordinal) &&
                softwareVersion.Equals(fkv.softwareVersion, StringComparison.Ordinal) &&
                macAddresses.Equals(fkv.macAddresses, StringComparison.Ordinal) &&
                key.Equals(fkv.key, StringComparison.Ordinal)
                && (isAddonValidated ?
                (addons.Equals(fkv.addons, StringComparison.Ordinal) &&
                addon_key.Equals(fkv.addon_key, StringComparison.Ordinal)) :
                (!fkv.isAddonValidated ||
                (fkv.addons.Equals(this.addons, StringComparison.Ordinal) &&
                fkv.addon_key.Equals(this.addon_key, StringComparison.Ordinal)))));
            }
        }

        // to string method
        public override string ToString()
        {
            // Tags use the file names rather than the field names. For example, platformTag is
            // written as platform_id and paymentId as notification, so InitWithFileContents reads
            // the text back. softwareId is not written and is recomputed from the software tag on
            // load.
            string fkvString = String.Format(
                "<name>{0}</name>\n"+
                "<company>{1}</company>\n" +
                "<platform_id>{2}</platform_id>\n" +
                "<platform_version>{3}</platform_version>\n" +
                "<software_id>{4}</software_id>\n" +
                "<software_version>{5}</software_version>\n" +
                "<notification>{6}</notification>\n" +
                "<mac_address>{7}</mac_address>\n" +
                "<key>{8}</key>",
            name, company, platformTag, platformVersion,
            softwareTag, softwareVersion, paymentId, macAddresses, key);

            // Add-on values are written only when validated, so unvalidated add-ons are not
            // carried into the saved text.
            if (this.isAddonValidated)
            {
                fkvString += String.Format("\n<addons>{0}</addons>\n<addon_key>{1}</addon_key>", addons, addon_key);
            }

            return fkvString;
        }
    }
}
