# Builds the native device stand-in and the solution, runs the tests and the library's example.
# Every .NET program here runs under Mono with the stand-in on LD_LIBRARY_PATH.
export LD_LIBRARY_PATH := $(CURDIR)/stubs/bin$(if $(LD_LIBRARY_PATH),:$(LD_LIBRARY_PATH))
export MONO_IOMAP := all

STUB = stubs/bin/libSTDFU.so

.PHONY: build test example
build: $(STUB)
	dotnet build DFUUpdater.sln

$(STUB): stubs/stdfu/stdfu_stub.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -O2 -Wall -o $@ $< -lpthread
	ln -sf libSTDFU.so stubs/bin/libsetupapi.so

test: build
	dotnet test DFUUpdater.sln --no-build

# Updates a blank stand-in device from the sample container.
example: build
	: > stubs/bin/example-flash.bin
	cd DFULibrary/example/sample && STDFU_STUB_FLASH=$(CURDIR)/stubs/bin/example-flash.bin mono ../bin/Debug/net48/DFULibraryExample.exe
