/*
 * Declares a disposable store of signature definitions that saves, deletes, fetches one by integer
 * id, or lists all as an observable collection.
 */
namespace pelnerix.Api.Repository;

using System;
using System.Collections.ObjectModel;

using pelnerix.Models;

public interface IClientRepository : IDisposable
{
    void SaveSignature(SignatureDefinition signature);

    ObservableCollection<SignatureDefinition> Clients();

    SignatureDefinition GetClient(int id);

    void DeleteSignature(SignatureDefinition definition);
}
