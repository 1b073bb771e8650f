/*
 * Base for dump providers, one per database type. Callers use dumpToFile, which logs a debug line
 * naming Type and the database and then hands off to the subclass's doDump.
 * getRealDbServerPassword gives subclasses the server admin password in usable form.
 */
using psadumpschema;
using psadumpschema.Types;
using PsaFactory;
using System;
using System.Collections.Generic;
using psabackupcommon.Logger;


namespace psadumpagent {
public abstract class DatabaseProvider
{


   public abstract DatabaseType Type { get; }


   protected abstract CidType doDump(DumpEnv env, Database database,
                                          DbServer dbserver,
                                          Dictionary<string, string> dbServerParameters, string backupFileName);


   public CidType dumpToFile(DumpEnv env, Database database,
                                   DbServer dbserver, Dictionary<string, string> dbServerParameters,
                                   DumpParams dumpParams, string backupFileName)
   {
      env.addDebug(string.Format("Backup {0} database '{1}'", Type, database.name));

      return doDump(env, database, dbserver, dbServerParameters, backupFileName);
   }


   /// <summary>
   /// A password of type CryptedPrivate is decrypted through the shared Psafactory instance. Any
   /// other type is returned as stored.
   /// </summary>
   protected string getRealDbServerPassword(DbServer dbserver)
   {
      Password pwd = dbserver.dbAdmin.password;
      if (pwd.type.Value == PasswordType.CryptedPrivate)
      {
         return PsaFactory.Psafactory.psa.DecryptPassword(pwd.Value);
      }
      return pwd.Value;
   }



}


}
