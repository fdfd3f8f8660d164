/*
 * Defines a text field type that copies its Target custom property into an attribute on the root
 * element of its own schema XML whenever the field is added or updated, and renders its values
 * through TagFieldControl. OnAdded and OnUpdated both route to SetCustomProperties, which uses the
 * toUpdate flag to decide whether ConfigureSchemaXml rewrites SchemaXml.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Runtime.InteropServices;
using System.Xml;

namespace TagField
{
    [System.Runtime.InteropServices.GuidAttribute("5e5057f1-189c-473e-96c1-54b9ae55bdbd")]
    [System.CLSCompliant(false)]
    public class TagField : SPFieldText
    {
        private string targetName;
        /// <summary>
        /// Starts true so the first add or update writes the schema; both SetCustomProperties and
        /// ConfigureSchemaXml toggle it.
        /// </summary>
        private bool toUpdate = true;

        public TagField(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
        }

        public TagField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
        }

        /// <summary> 
        /// Set default values
        /// </summary> 
        /// <param name="op"></param>
        public override void OnAdded(SPAddFieldOptions op)
        {
            base.OnAdded(op);
            this.SetCustomProperties();
        }

        public override void OnUpdated()
        {
            base.OnUpdated();
            this.SetCustomProperties();
        }

        private void SetCustomProperties()
        {
            // The two toggles cancel on a plain call, so the schema is written and the flag ends
            // true; a call made while ConfigureSchemaXml runs sees false and skips, and the outer
            // toggle then leaves the flag false so the next call skips too.
            if (this.toUpdate)
                this.ConfigureSchemaXml();
            this.toUpdate = !this.toUpdate;
        }

        private void ConfigureSchemaXml()
        {
            this.toUpdate = !this.toUpdate;
            this.targetName = "Target";
            string targetUrl = (string)this.GetCustomProperty(this.targetName);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(this.SchemaXml);

            // FirstChild is taken as the field's root element; the attribute is added when absent
            // and overwritten otherwise, so repeated updates never duplicate it.
            if (doc.FirstChild.Attributes[this.targetName] == null)
            {
                //create the attribute
                XmlAttribute attrTarget = doc.CreateAttribute(this.targetName);
                attrTarget.Value = targetUrl;
                doc.FirstChild.Attributes.Append(attrTarget);
            }
            else //just set the value
            {
                doc.FirstChild.Attributes[this.targetName].Value = targetUrl;
            }

            // Writes the serialized document back as the field definition.
            this.SchemaXml = doc.OuterXml;
        }

        /// <summary> 
        /// Render for this field type 
        /// </summary> 
        public override BaseFieldControl FieldRenderingControl
        {
            [Microsoft.SharePoint.Security.SharePointPermission(System.Security.Permissions.SecurityAction.LinkDemand, ObjectModel = true)]
            get
            {
                // A new control each time, bound by InternalName so it reads this field's value
                // from the item.
                BaseFieldControl fieldControl = new TagFieldControl();
                fieldControl.FieldName = this.InternalName;
                return fieldControl;
            }
        }
    }
}
