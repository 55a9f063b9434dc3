@echo off
rem Lanzador de DallaTo: inicia el programa compilado (dotnet build src\DallaTo.csproj) y le pasa los argumentos.
start "" "%~dp0src\bin\Debug\net48\DallaTo.exe" %*
