/*
 * Maps a row of the wrapper_webhooks entity in the Entity Framework ObjectContext model, tying a
 * webhook id to a workflow server and a published workflow. The static factory fills all three
 * required properties. Each setter reports the property as changing and changed to the change
 * tracker around storing the value. Workflow_Server and Published_Workflow together form the
 * entity key.
 */
namespace QuaraZo.EntityModels {
    using System;
    using System.Data.Objects.DataClasses;
    using System.Runtime.Serialization;
    
    
    [EdmEntityTypeAttribute(NamespaceName="QuaraZo.Entities", Name="wrapper_webhooks")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class wrapper_webhooks : EntityObject {
        /// <summary>
        /// All three properties are non-nullable, so a null argument fails in SetValidValue while
        /// the object is being filled.
        /// </summary>
        public static wrapper_webhooks Createwrapper_webhooks(string webhook_Id, string workflow_Server, string published_Workflow) {
            wrapper_webhooks wrapper_webhooks = new wrapper_webhooks();
            wrapper_webhooks.Webhook_Id = webhook_Id;
            wrapper_webhooks.Workflow_Server = workflow_Server;
            wrapper_webhooks.Published_Workflow = published_Workflow;
            return wrapper_webhooks;
        }
        private string _Webhook_Id;
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string Webhook_Id {
            get {
                return _Webhook_Id;
            }
            set {
                // Unlike the two key setters, this one has no equality check, so assigning the
                // same value still raises both change notifications.
                this.ReportPropertyChanging("Webhook_Id");
                this._Webhook_Id = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("Webhook_Id");
            }
        }
        private string _Workflow_Server;
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public string Workflow_Server {
            get {
                return _Workflow_Server;
            }
            set {
                // Equal values return early, so reassigning a key to the value it already has
                // reports no change.
                if ((this._Workflow_Server != value)) {
                    this.ReportPropertyChanging("Workflow_Server");
                    this._Workflow_Server = StructuralObject.SetValidValue(value, false);
                    this.ReportPropertyChanged("Workflow_Server");
                }
            }
        }
        private string _Published_Workflow;
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public string Published_Workflow {
            get {
                return _Published_Workflow;
            }
            set {
                if ((this._Published_Workflow != value)) {
                    this.ReportPropertyChanging("Published_Workflow");
                    this._Published_Workflow = StructuralObject.SetValidValue(value, false);
                    this.ReportPropertyChanged("Published_Workflow");
                }
            }
        }
    }
}
