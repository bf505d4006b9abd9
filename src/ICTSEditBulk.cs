/*
 * Two void operations that clients call through a channel. Each lists the fault detail types it
 * may raise, so those faults reach the client as typed FaultException<T>.
 */
using System.Collections.Generic;
using System.ServiceModel;
using MinoTia.EVS.CTSEdit;
using MinoTia.EVS.CTSMAPI;
using MinoTia.EVS.CTSVAPI;

namespace MinoTia.EVS.ICTSEditBulk
{
  /// <summary>
  /// WCF contract of the bulk loader.
  /// </summary>
  [ServiceContract]
  public interface ICTSEditBulk
  {
    [OperationContract]
    [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
    [FaultContract(typeof(UnexpectedError))]
    [FaultContract(typeof(UnexpectedCorrespondenceBetweenValue))]
    void InsertConcepts(List<CompleteCodedConceptDescription> concept, List<bool> isNew);

    [OperationContract]
    [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
    [FaultContract(typeof(CustomException))]
    [FaultContract(typeof(UnexpectedError))]
    void InsertValueSet_CodeReferece(ValueSetDescriptor valueSet, List<ValueSetCodeReference> codes, List<bool> isHeadCode);
  }
}
