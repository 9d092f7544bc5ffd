for element in elements:
    report("Door %s" % element.Id)
