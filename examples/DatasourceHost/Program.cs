// Does the Delphi host's part: creates the datasource as the host does from ProgId ExchangeWebServices2015
// (or the simple datasource, with the word "simple") and drives it through the adapter's COM interface.
using System;
using System.IO;
using BravaLor.Datasources.DelphiComDll;
using BravaLor.Datasources.DelphiComDll.Interface;
using BravaLor.Datasources.ExchangeWebServices.DelphiComDll;
using BravaLor.Datasources.ExchangeWebServices.RUS2015;

try
{
    var datasource = args.Length > 1 && args[1] == "simple" ? new ConvertIDatasourceToDelphiComDll(new ExchangeWebservicesSimpleDatasource()) : new ExchangeWebServicesDatasourceDelphiComDll();
    datasource.OnLog += (level, message) => Console.WriteLine($"log {level}: {message}");
    datasource.OnProgressInfo += (message, position, total) => Console.WriteLine($"progress {position}/{total}: {message}");
    IDatasourceDelphiComDll host = datasource;
    Console.WriteLine("Initialize: " + host.Initialize(File.ReadAllText(args[0]), true));
    Console.WriteLine("Fields: " + host.AutoCreateFields());
    Console.WriteLine("Total: " + host.GetTotalRecords());
    host.PrepareForRead();
    while (!host.FinishedReading)
        Console.WriteLine("Records: " + host.ReadNextData(2));
    host.FinalizeDatasource();
    return 0;
}
catch (Exception ex)
{
    Console.WriteLine(ex.Message);
    return 1;
}
