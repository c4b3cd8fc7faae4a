# Builds the aal2sdk stand-in and runs the tests and the example against it.
STUB = stubs/aal2sdk.dll.so
export LD_LIBRARY_PATH := $(CURDIR)/stubs:$(LD_LIBRARY_PATH)

.PHONY: test example

$(STUB): stubs/aal2sdk.c
	gcc -shared -fPIC -O2 -Wall -o $@ $<

test: $(STUB)
	dotnet test tests

example: $(STUB)
	dotnet run --project example -- stubs/demo.dpx 11223344556677889900AABBCCDDEEFF
