// Stand-in for the Local Certificate API server: dotnet run --project stubs/CertificateApi -- --urls http://127.0.0.1:PORT
CertificateApi.CertificateApiServer.Create(args).Run();
