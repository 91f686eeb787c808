# make test: builds the service, the reader stand-in and the tests, and runs them on Mono.
# make run: starts the service in the foreground under mono-service (SIGTERM stops it),
# with stubs/ as the card reader and a copy of stubs/card.mfd as the card in the field.
BIN = src/bin/Debug/net48
export MONO_IOMAP = all
export LD_LIBRARY_PATH := $(CURDIR)/stubs:$(LD_LIBRARY_PATH)

.PHONY: build run test

stubs/libMasterRD.so: stubs/MasterRD.c
	gcc -shared -fPIC -Wall -o $@ $<

build: stubs/libMasterRD.so
	dotnet build src

run: build
	cp stubs/card.mfd $(BIN)/card.mfd
	MASTERRD_CARD=$(CURDIR)/$(BIN)/card.mfd mono-service --no-daemon -l:$(BIN)/service.lock $(BIN)/Accespack_Reader.exe

test: stubs/libMasterRD.so
	dotnet test tests --blame-hang-timeout 2m --blame-hang-dump-type none
